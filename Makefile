# Builds the launcher and lays out its package in pkg/ from the build output and the stand-ins in stubs/.
# `make start` starts the launcher in that package (as root); `make test` builds everything and runs the tests.
export PATH := $(CURDIR)/stubs:$(CURDIR)/.tools:$(PATH)
export PACKAGE := $(CURDIR)/pkg

package:
	test -x .tools/pwsh || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
	dotnet build src -nologo -v q -o pkg
	dotnet build stubs/AI_Observer -nologo -v q -o pkg/AI_Observer.dist
	cp pkg/AI_Observer.dist/AI_Observer pkg/AI_Observer.dist/AI_Observer.exe
	cp stubs/Install-GARLEVO-AI-Observer.ps1 stubs/guard_models.xagm pkg/

start: package
	cd pkg && if [ -n "$$DISPLAY" ]; then mono Setup.exe; else xvfb-run -a mono Setup.exe; fi

test: package
	xvfb-run -a dotnet test tests -nologo

.PHONY: package start test
