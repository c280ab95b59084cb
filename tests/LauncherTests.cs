/*
 * Runs the packaged launcher Setup.exe under mono in a fresh temporary copy of the package and
 * checks its exit codes: 0 for a passing self-test or an authorised status, 1 for a failed
 * installer, observer or PowerShell start, 2 for a missing package file and 4 when no authorised
 * status appears. Package copies the tree named by PACKAGE. Run starts the launcher and presses
 * Return on any "GARLEVO AI Observer" window until it exits. Call reaches the launcher's private
 * static methods by reflection. All tests share the machine-wide GARLEVO_AI data folder, and
 * Dispose kills the installed observers so the next test starts without one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// The tests share the launcher's data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the built launcher in a copy of the package that `make package` lays out (PACKAGE), as a user does.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Status files under reports, the observer log and the installed runtime all live here, so
    /// whatever one test leaves behind is seen by the next.
    /// </summary>
    private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GARLEVO_AI");
    /// <summary>
    /// Observers matches processes by this full module path, so AI_Observer processes started from
    /// elsewhere are neither counted nor killed.
    /// </summary>
    private static readonly string Installed = Path.Combine(Data, "runtime", "AI_Observer.exe");
    /// <summary>
    /// xUnit builds a new instance for each test, so "since the start" is measured from that test's
    /// own construction.
    /// </summary>
    private readonly DateTime started = DateTime.Now;

    [Fact]
    public void SelfTestOnCompletePackageExitsZeroAndInstallsNothing()
    {
        // The full recursive listing is compared before and after, which catches created or
        // deleted entries but not changed contents.
        string[] before = DataFiles();
        Assert.Equal(0, Run(Package(), "--self-test"));
        Assert.Equal(before, DataFiles());
    }

    [Fact]
    public void MissingPackageFileShowsItsNameAndExitsTwo()
    {
        string package = Package();
        File.Delete(Path.Combine(package, "guard_models.xagm"));
        Assert.Equal(2, Run(package, "--self-test"));
        // Invoke copies the by-reference second argument back into args[1], so the message can be
        // read from there after the call.
        object[] args = { package, null };
        Assert.False((bool)Call("ValidatePackage", args));
        Assert.Contains("guard_models.xagm", (string)args[1]);
    }

    [Fact]
    public void InstallRunsTheObserverAndWithoutStatusExitsFour()
    {
        Assert.Equal(4, Run(Package()));
        // Single fails if no installed observer runs or if several do, and the start-time check
        // rules out one left over from an earlier test.
        Process observer = Observers().Single();
        Assert.True(observer.StartTime > started);
        Assert.Contains("Open MT5 and log in", (string)Call("LatestLogHint", started));
    }

    [Theory]
    [InlineData("RUNNING_AUTHORIZED", 0)]
    [InlineData("WAITING_FOR_LICENSE", 4)]
    public void FirstStatusWrittenSinceTheStartDecidesTheExitCode(string status, int expected)
    {
        // An authorised status from before this start must not count.
        WriteStatus("old", "RUNNING_AUTHORIZED");
        // Backdating the write time by an hour puts it before started, which is the case the
        // launcher must ignore.
        File.SetLastWriteTimeUtc(Path.Combine(Data, "reports", "old", "live_guard_status.json"), DateTime.UtcNow.AddHours(-1));
        // Nor one that a previous observer writes while the installer runs, before the installer stops it.
        string package = Package();
        string installer = Path.Combine(package, "Install-GARLEVO-AI-Observer.ps1");
        // The prepended New-Item line makes the installer itself write an authorised status before
        // its own steps, so that file is newer than started yet must still be ignored.
        File.WriteAllText(installer, "New-Item -Force '" + Path.Combine(Data, "reports", "previous", "live_guard_status.json")
            + "' -Value '{\"observer_status\": \"RUNNING_AUTHORIZED\"}'\n" + File.ReadAllText(installer));
        Assert.Equal(expected, Run(package, "", () =>
        {
            // The status is written once this start's observer runs and the installer has ended,
            // while the launcher still watches the observer for 12 s before it reads.
            while (!Observers().Any(observer => observer.StartTime > started) || Process.GetProcessesByName("pwsh").Length > 0)
            {
                Thread.Sleep(500);
            }
            Thread.Sleep(3000);
            // A nested folder checks that a status two levels below reports is still found.
            WriteStatus(Path.Combine("new", "deeper"), status);
        }));
    }

    /// <summary>
    /// The cases are an installer that writes to stderr and exits 5, one that reports LOCK_BUSY and
    /// then an observer path missing from the copy, and no reachable PowerShell at all.
    /// </summary>
    [Theory]
    [InlineData("[Console]::Error.WriteLine('disk full'); exit 5")]
    [InlineData("'LOCK_BUSY|20'; \"INSTALLED|$PSScriptRoot/none/AI_Observer.exe|1\"")]
    [InlineData(null)]
    public void FailedInstallerObserverOrPowerShellExitsOne(string installer)
    {
        string package = Package();
        // In the null case an empty installer is written, but it never runs.
        File.WriteAllText(Path.Combine(package, "Install-GARLEVO-AI-Observer.ps1"), installer ?? "");
        // Without the stand-in on PATH, PowerShell cannot be started.
        string path = installer == null ? "/usr/bin:/bin" : null;
        Assert.Equal(1, Run(package, "", null, path));
    }

    [Fact]
    public void ErrorDetailsPreferStderrAndAreCut()
    {
        Type result = Launcher().GetType("Program+CommandResult");
        object withError = Activator.CreateInstance(result, 3, "out", "err");
        // BuildError takes stderr when it has text and otherwise stdout, cut to 1800 characters
        // plus "..."; here the whitespace-only stderr counts as empty, so 2000 x's become 1800 and
        // an ellipsis.
        object withoutError = Activator.CreateInstance(result, 3, new string('x', 2000), " ");
        Assert.Equal("T. Exit code=3.\r\nerr", Call("BuildError", "T", withError));
        Assert.Equal("T. Exit code=3.\r\n" + new string('x', 1800) + "...", Call("BuildError", "T", withoutError));
    }

    [Fact]
    public void LogHintKeepsOnlyLinesSinceTheStart()
    {
        Directory.CreateDirectory(Data);
        string log = Path.Combine(Data, "observer_runtime.log");
        // This line is stamped a minute before started, so the hint must report that nothing was
        // logged.
        File.WriteAllText(log, Stamp(-60) + " WARNING Unable to connect to a logged-in MT5 terminal\n");
        Assert.Contains("wrote no log line", (string)Call("LatestLogHint", started));
        // Both lines are new, and the hint must pick the ERROR line over the INFO line written
        // after it.
        File.AppendAllText(log, Stamp(0) + " ERROR model file unreadable\n" + Stamp(0) + " INFO retrying\n");
        Assert.EndsWith("ERROR model file unreadable", (string)Call("LatestLogHint", started));
    }

    public void Dispose()
    {
        foreach (Process observer in Observers())
        {
            observer.Kill();
        }
    }

    private string Stamp(int seconds)
    {
        // Local time in the observer's log format, so lines can be stamped relative to this test's
        // start.
        return started.AddSeconds(seconds).ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static void WriteStatus(string folder, string status)
    {
        string directory = Path.Combine(Data, "reports", folder);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "live_guard_status.json"),
            "{\"observer_status\": \"" + status + "\", \"decision_mt5_time\": \"2026.12.13 10:00\", \"action_text\": \"HOLD\"}");
    }

    private static string[] DataFiles()
    {
        // An absent folder yields an empty array, so a run that creates nothing still compares
        // equal.
        return Directory.Exists(Data) ? Directory.GetFileSystemEntries(Data, "*", SearchOption.AllDirectories) : new string[0];
    }

    private static Process[] Observers()
    {
        // A process that ends while it is looked at has no module left to read.
        return Process.GetProcessesByName("AI_Observer").Where(p =>
        {
            try { return p.MainModule.FileName == Installed; } catch (Exception) { return false; }
        }).ToArray();
    }

    private static string Package()
    {
        string source = Environment.GetEnvironmentVariable("PACKAGE");
        // A GUID-named folder per call gives each test its own copy, so deleting or rewriting
        // files never touches PACKAGE.
        string target = Path.Combine(Path.GetTempPath(), "package-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Appends the part of the path after source to target, recreating the same tree.
            string copy = target + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        return target;
    }

    // Starts the launcher, runs the user's part, and presses OK on each box it shows; returns its exit code.
    private static int Run(string package, string arguments = "", Action during = null, string path = null)
    {
        // The launcher runs under mono with the package copy as its working directory.
        ProcessStartInfo start = new ProcessStartInfo("mono", "Setup.exe " + arguments);
        start.WorkingDirectory = package;
        start.UseShellExecute = false;
        if (path != null)
        {
            // Only the launcher's environment gets the replaced PATH.
            start.EnvironmentVariables["PATH"] = path;
        }
        using (Process launcher = Process.Start(start))
        {
            if (during != null)
            {
                // The user's part runs on a background thread so this loop keeps dismissing boxes,
                // and it cannot keep the test host alive.
                new Thread(() => during()) { IsBackground = true }.Start();
            }
            while (!launcher.WaitForExit(1000))
            {
                // xdotool search exits 0 only when a matching window exists, and Return then
                // presses its default button.
                if (Xdotool("search --name \"GARLEVO AI Observer\"") == 0)
                {
                    Xdotool("key Return");
                }
            }
            return launcher.ExitCode;
        }
    }

    private static int Xdotool(string arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        using (Process process = Process.Start(start))
        {
            // Draining stdout before waiting keeps a full pipe from blocking xdotool.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static Assembly Launcher()
    {
        // Loads Setup.exe from PACKAGE itself, not from a temporary copy.
        return Assembly.LoadFrom(Path.Combine(Environment.GetEnvironmentVariable("PACKAGE"), "Setup.exe"));
    }

    private static object Call(string method, params object[] args)
    {
        // Only private or internal static methods of Program are found, so a public or instance
        // method with the name would fail here.
        return Launcher().GetType("Program").GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }
}
