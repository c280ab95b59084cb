/*
 * Checks that the package files sit beside the executable, relaunches itself elevated when it is
 * not running as administrator, then runs the PowerShell installer on a worker thread while a
 * progress window keeps the UI message loop alive. After the installer finishes, the worker
 * confirms that the installed AI_Observer process stays up and waits for a fresh status file from
 * it, filling one InstallOutcome. The main thread reads that outcome, or the captured exception,
 * only after the worker has been joined. Exit codes are 2 for missing files, 3 for a refused or
 * failed elevation, 1 for install failure, 4 for installed but not authorised, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Caption for the progress window and for every message box.
    /// </summary>
    private const string WindowTitle = "GARLEVO AI Observer";
    /// <summary>
    /// Name without the extension, as GetProcessesByName expects; a name match is then narrowed by
    /// full path.
    /// </summary>
    private const string ProcessName = "AI_Observer";

    [STAThread]
    private static int Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string validationError;
        // Validation runs before the self-test check, so an exit code of 0 from --self-test means
        // the required files are present.
        if (!ValidatePackage(root, out validationError))
        {
            ShowError(validationError);
            return 2;
        }
        if (HasArgument(args, "--self-test"))
        {
            return 0;
        }
        // The relaunched copy takes the install path because IsAdministrator is then true; the
        // "--elevated" argument it receives is not read here.
        if (!IsAdministrator())
        {
            return RelaunchElevated(root);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Both are written only by the worker and read only after worker.Join, so no lock is
        // needed.
        InstallOutcome outcome = null;
        Exception failure = null;
        using (ProgressForm progress = new ProgressForm())
        {
            // Install blocks for minutes on PowerShell and polling, so it runs off the UI thread
            // to keep the marquee animating.
            Thread worker = new Thread(delegate()
            {
                try
                {
                    outcome = Install(root, progress);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                finally
                {
                    // Closing in finally lets Application.Run return whether Install succeeded or
                    // threw.
                    progress.CloseFromWorker();
                }
            });
            worker.IsBackground = true;
            // Starting on Shown guarantees the form handle exists, so SetText and CloseFromWorker
            // marshal through BeginInvoke; started earlier, a quick failure could skip the close
            // and leave Run blocked.
            progress.Shown += delegate
            {
                worker.Start();
            };
            Application.Run(progress);
            worker.Join();
        }
        if (failure != null)
        {
            ShowError(failure.Message);
            return 1;
        }
        ShowResult(outcome);
        // Outcome is non-null here because Install either returns an outcome or throws into
        // failure.
        return outcome.Healthy ? 0 : 4;
    }

    // Runs the package installer, then reports the outcome from the observer's
    // own evidence: the installed path reported by the installer, a running
    // process of that file, and the first status the observer itself wrote.
    private static InstallOutcome Install(string root, ProgressForm progress)
    {
        InstallOutcome outcome = new InstallOutcome();
        // Local time, because observer log stamps are parsed as local wall-clock times in
        // LatestLogHint.
        DateTime startedLocal = DateTime.Now;
        progress.SetText("正在安装并启动 AI Observer（约 30–90 秒）……\r\nInstalling and starting AI Observer (30-90 seconds)...");
        string installer = Path.Combine(root, "Install-GARLEVO-AI-Observer.ps1");
        // A run longer than 180 s is killed and reported with exit code -1, which also lands in
        // the throw below.
        CommandResult install = RunPowerShell(
            "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(installer),
            root,
            180000);
        if (install.ExitCode != 0)
        {
            throw new InvalidOperationException(BuildError("AI Observer installation failed / 安装失败", install));
        }
        // Taken once the installer has stopped the previous observers, so none of their status writes count.
        DateTime startedUtc = DateTime.UtcNow;
        // Installer stdout carries pipe-separated records and other lines are ignored; for example
        // "STOPPED|1234|" becomes "PID 1234  (path unknown)".
        foreach (string line in install.Output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] fields = line.Split('|');
            if (fields.Length >= 3 && fields[0] == "STOPPED")
            {
                outcome.Stopped.Add("PID " + fields[1] + "  " + (fields[2].Length > 0 ? fields[2] : "(path unknown)"));
            }
            else if (fields.Length >= 3 && fields[0] == "INSTALLED")
            {
                // If the installer prints several INSTALLED records, the last one wins.
                outcome.InstalledPath = fields[1];
                outcome.Version = fields[2];
            }
            else if (fields.Length >= 2 && fields[0] == "LOCK_BUSY")
            {
                outcome.LockNote = "旧观察器的单实例锁 20 秒内没有释放。\r\nThe previous observer's lock was still held after 20 seconds.\r\n";
            }
        }
        if (outcome.InstalledPath.Length == 0)
        {
            // Fallback when no INSTALLED record appeared, using the same ProgramData root that the
            // status and log lookups use.
            outcome.InstalledPath = Path.Combine(ProgramDataRoot(), "runtime", "AI_Observer.exe");
        }

        // The installed copy itself must stay up.
        progress.SetText("正在确认计划任务里的观察器已启动……\r\nConfirming the installed observer is running...");
        // Up to 45 s to find the process, and the same PID must then persist for 12 s, so a first
        // sighting later than 33 s cannot qualify.
        outcome.ProcessId = WaitForInstalledProcess(outcome.InstalledPath, 45000, 12000);
        if (outcome.ProcessId <= 0)
        {
            throw new InvalidOperationException(
                "计划任务已安装，但 " + outcome.InstalledPath + " 没有保持运行。\r\nThe task was installed but the installed AI_Observer.exe did not stay running.\r\n" +
                outcome.LockNote + TaskResultHint() + LatestLogHint(startedLocal));
        }

        // Only the status file the observer itself wrote counts.
        progress.SetText("观察器已启动，正在等待它连上 MT5 并输出第一条决策……\r\nWaiting for the first status from the observer...");
        // This uses UTC because file write times are compared against the end of the installer run.
        // Status files older than that are ignored, so a previous observer's status cannot count.
        ReadStatus(startedUtc, 90000, outcome);
        // ReadStatus may leave a non-authorised status behind, so health depends on the prefix and
        // not only on a status being present.
        outcome.Healthy = outcome.ObserverStatus.StartsWith("RUNNING_AUTHORIZED", StringComparison.Ordinal);
        // A log hint is gathered only when no status appeared at all, matching the third branch of
        // ShowResult.
        if (outcome.ObserverStatus.Length == 0)
        {
            outcome.LogHint = LatestLogHint(startedLocal);
        }
        return outcome;
    }

    /// <summary>
    /// Shared root for the fallback runtime path, the reports folder, the runtime log and the
    /// working directory of the task query.
    /// </summary>
    private static string ProgramDataRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GARLEVO_AI");
    }

    // A process counts only when it runs the file just installed, and that run
    // survives a stability window.
    private static int WaitForInstalledProcess(string installedPath, int timeout, int stableMilliseconds)
    {
        // Trace: PID 500 first seen at 1 000 ms becomes the candidate, and if it is still 500 at
        // 13 000 ms it is returned. A different PID restarts the clock, and no match resets the
        // candidate to 0. Polling is every 300 ms.
        Stopwatch watch = Stopwatch.StartNew();
        int candidate = 0;
        long candidateSince = -1;
        while (watch.ElapsedMilliseconds < timeout)
        {
            int id = FindProcessByPath(installedPath);
            if (id > 0 && id == candidate)
            {
                if (watch.ElapsedMilliseconds - candidateSince >= stableMilliseconds)
                {
                    return id;
                }
            }
            else
            {
                candidate = id;
                candidateSince = id > 0 ? watch.ElapsedMilliseconds : -1;
            }
            Thread.Sleep(300);
        }
        return 0;
    }

    private static int FindProcessByPath(string expectedPath)
    {
        // Normalised once so relative or differently written paths compare equal after
        // GetFullPath.
        string exact = Path.GetFullPath(expectedPath);
        Process[] candidates = Process.GetProcessesByName(ProcessName);
        try
        {
            foreach (Process candidate in candidates)
            {
                try
                {
                    // MainModule throws Win32Exception when access is denied or the bitness
                    // differs, and InvalidOperationException when the process has exited; both
                    // cases are skipped.
                    string actual = candidate.MainModule.FileName;
                    if (String.Equals(Path.GetFullPath(actual), exact, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate.Id;
                    }
                }
                catch (Win32Exception)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        finally
        {
            // Every Process object is disposed, including the matched one, because only its Id
            // leaves the method.
            foreach (Process candidate in candidates)
            {
                candidate.Dispose();
            }
        }
        return 0;
    }

    // Reads the status file the observer itself wrote since the installer
    // returned, including the latest decision and its time.
    private static void ReadStatus(DateTime startedUtc, int timeout, InstallOutcome outcome)
    {
        // Searched recursively, so a status file in any subfolder counts.
        string reports = Path.Combine(ProgramDataRoot(), "reports");
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeout)
        {
            try
            {
                if (Directory.Exists(reports))
                {
                    // Each pass overwrites the outcome with every fresh file that has a status. An
                    // authorised status returns at once; otherwise the last non-authorised one
                    // read remains after the 90 s timeout.
                    foreach (string file in Directory.GetFiles(reports, "live_guard_status.json", SearchOption.AllDirectories))
                    {
                        // Older files belong to a previous observer run and would report a stale
                        // status.
                        if (File.GetLastWriteTimeUtc(file) < startedUtc)
                        {
                            continue;
                        }
                        string json = ReadShared(file);
                        string status = JsonString(json, "observer_status");
                        if (status.Length > 0)
                        {
                            outcome.ObserverStatus = status;
                            outcome.DecisionTime = JsonString(json, "decision_mt5_time");
                            outcome.DecisionAction = JsonString(json, "action_text");
                            if (status.StartsWith("RUNNING_AUTHORIZED", StringComparison.Ordinal))
                            {
                                return;
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // IO and access errors are swallowed above because the observer may be rewriting the
            // file; the next one-second pass retries.
            Thread.Sleep(1000);
        }
    }

    private static string ReadShared(string path)
    {
        // ReadWrite and Delete sharing let the observer keep writing or replacing the file while
        // it is read.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    private static string JsonString(string json, string name)
    {
        // Matches only the first string-valued occurrence and captures up to the next quote
        // character; a missing key or a non-string value yields "". For example,
        // "observer_status": "RUNNING_AUTHORIZED" gives RUNNING_AUTHORIZED.
        Match match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"([^\"]*)\"");
        return match.Success ? match.Groups[1].Value : "";
    }

    private static bool TryLogTime(string line, out DateTime stamp)
    {
        stamp = DateTime.MinValue;
        // Only lines that start with exactly the 19-character "yyyy-MM-dd HH:mm:ss" layout count
        // as stamped; shorter or differently formatted lines are treated as unstamped.
        return line.Length >= 19
            && DateTime.TryParseExact(line.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out stamp);
    }

    // Why the observer could not produce a first decision, using only lines the
    // observer itself wrote after this install started.
    private static string LatestLogHint(DateTime sinceLocal)
    {
        string log = Path.Combine(ProgramDataRoot(), "observer_runtime.log");
        try
        {
            if (!File.Exists(log))
            {
                return "观察器这次启动后没有写任何日志。\r\nThe observer wrote no log line during this start.";
            }
            // The whole log is read, but only the last 400 lines are examined below.
            string[] lines = ReadShared(log).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int start = lines.Length;
            // Walks backwards and stops at the first stamp older than the start. Start ends on the
            // earliest stamped line in range, so unstamped continuation lines after it are
            // included. Trace: with 1 000 lines, stamps from 990 to 999 newer than the start and
            // 989 older, start becomes 990.
            for (int i = lines.Length - 1; i >= 0 && i >= lines.Length - 400; i--)
            {
                DateTime stamp;
                if (TryLogTime(lines[i], out stamp))
                {
                    // The 2 s slack allows for stamps having only whole-second resolution, so a
                    // line written in the same second as the start is not dropped.
                    if (stamp < sinceLocal.AddSeconds(-2))
                    {
                        break;
                    }
                    start = i;
                }
            }
            // No recent stamped line was found in the window, so the observer wrote nothing during
            // this start.
            if (start >= lines.Length)
            {
                return "观察器这次启动后没有写任何日志。\r\nThe observer wrote no log line during this start.";
            }
            // The newest matching line wins, and on each line the specific MT5, symbol and lock
            // messages take priority over the generic WARNING or ERROR text.
            for (int i = lines.Length - 1; i >= start; i--)
            {
                string line = lines[i];
                if (line.Contains("Unable to connect to a logged-in MT5 terminal"))
                {
                    return "观察器还没连上 MT5：请打开 MT5 并登录交易账户，观察器会自动连接。\r\nOpen MT5 and log in; the observer connects automatically.";
                }
                if (line.Contains("No valid configured XAUUSD symbol"))
                {
                    return "MT5 的市场报价里没有 XAUUSD 品种：请在市场报价中显示黄金品种。\r\nAdd the broker's XAUUSD symbol to Market Watch.";
                }
                if (line.Contains("Another AI Observer holds"))
                {
                    return "另一个观察器还占着单实例锁，这次启动的观察器正在等它退出。\r\nAnother observer still holds the lock; this one waits for it.";
                }
                if (line.Contains("WARNING") || line.Contains("ERROR"))
                {
                    return "观察器这次启动后的日志 / Observer log since this start:\r\n" + (line.Length > 400 ? line.Substring(0, 400) + "..." : line);
                }
            }
            // No known pattern matched, so the newest line is shown, cut to 400 characters plus
            // "...".
            string last = lines[lines.Length - 1];
            return "观察器这次启动后的日志 / Observer log since this start:\r\n" + (last.Length > 400 ? last.Substring(0, 400) + "..." : last);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return "";
    }

    // The result of the last scheduled task run, as reported by Windows.
    private static string TaskResultHint()
    {
        try
        {
            // Used only in the failure message, so any error, timeout or non-numeric output
            // quietly yields "".
            CommandResult task = RunPowerShell("-NoLogo -NoProfile -NonInteractive -Command \"(Get-ScheduledTaskInfo -TaskName 'GARLEVO_AI_Observer').LastTaskResult\"", ProgramDataRoot(), 20000);
            long code;
            // Parsed as Int64 so large result codes still parse; for example 255 prints as "255
            // (0xFF)".
            if (task.ExitCode == 0 && Int64.TryParse(task.Output.Trim(), out code))
            {
                return "计划任务上次结果 / Task last result: " + code + " (0x" + code.ToString("X") + ")\r\n";
            }
        }
        catch (Exception)
        {
        }
        return "";
    }

    private static void ShowResult(InstallOutcome outcome)
    {
        StringBuilder message = new StringBuilder();
        MessageBoxIcon icon = MessageBoxIcon.Information;
        // The three branches mirror the outcomes of Install: authorised, a status without
        // authorisation, and no status at all.
        if (outcome.Healthy)
        {
            message.AppendLine("AI Observer 已安装并正常运行：已授权推理，模型信号正在输出。");
            message.AppendLine("AI Observer is installed, authorised and publishing decisions.");
            if (outcome.DecisionTime.Length > 0)
            {
                message.AppendLine("最新决策 / Latest decision: " + outcome.DecisionTime + " (MT5)  " + outcome.DecisionAction);
            }
        }
        else if (outcome.ObserverStatus.Length > 0)
        {
            icon = MessageBoxIcon.Warning;
            message.AppendLine("AI Observer 已安装并在运行，但还没有拿到 AI 授权（状态 " + outcome.ObserverStatus + "）。");
            message.AppendLine("请确认 License Agent 已安装并运行；拿到授权后观察器会自动开始输出，无需重装。");
            message.AppendLine("The observer runs but has no AI authorisation yet; check the License Agent. No reinstall is needed.");
        }
        else
        {
            icon = MessageBoxIcon.Warning;
            message.AppendLine("AI Observer 已安装并在运行，但 90 秒内还没有输出状态。");
            message.AppendLine("The observer is running but has not reported a status within 90 seconds.");
            if (outcome.LogHint.Length > 0)
            {
                message.AppendLine(outcome.LogHint);
            }
        }
        message.AppendLine();
        // ProcessId is always positive here, since Install throws when no stable process was
        // found.
        message.AppendLine("运行文件 / Runtime: " + outcome.InstalledPath + (outcome.Version.Length > 0 ? ("  (" + outcome.Version + ")") : "") + "  PID " + outcome.ProcessId);
        if (outcome.Stopped.Count > 0)
        {
            message.AppendLine("已停止其它位置运行的观察器 / Stopped other observer copies:");
            foreach (string line in outcome.Stopped)
            {
                message.AppendLine("  " + line);
            }
        }
        message.AppendLine();
        message.AppendLine("以后登录 Windows 会自动启动，异常退出会自动重启；观察器从不下单。");
        message.AppendLine("It starts at logon, restarts after a failure and never sends orders.");
        message.AppendLine("请保持 MT5 登录，并把随包的 GARLEVO EA 挂在 XAUUSD / XAUUSc / XAUUSDc / XAUUSD.c / XAUUSD.C 图表上。");
        ShowOnTop(message.ToString().TrimEnd(), icon);
    }

    // MessageBox owned by a visible TopMost form so result popups are not
    // left hidden behind other windows.
    private static void ShowOnTop(string message, MessageBoxIcon icon)
    {
        // The owner is a 1×1, fully transparent form kept off the taskbar; it is disposed once the
        // message box is dismissed.
        using (Form owner = new Form())
        {
            owner.TopMost = true;
            owner.ShowInTaskbar = false;
            owner.StartPosition = FormStartPosition.CenterScreen;
            owner.Size = new Size(1, 1);
            owner.Opacity = 0;
            owner.Show();
            owner.Activate();
            MessageBox.Show(owner, message, WindowTitle, MessageBoxButtons.OK, icon);
        }
    }

    private static bool ValidatePackage(string root, out string error)
    {
        // Paths are relative to the executable's directory, and only the first missing file is
        // reported.
        string[] required = new string[]
        {
            "Install-GARLEVO-AI-Observer.ps1",
            "guard_models.xagm",
            Path.Combine("AI_Observer.dist", "AI_Observer.exe")
        };
        foreach (string item in required)
        {
            if (!File.Exists(Path.Combine(root, item)))
            {
                error = "Required package file is missing: " + item + "\r\nKeep the complete package together.";
                return false;
            }
        }
        error = String.Empty;
        return true;
    }

    private static bool HasArgument(string[] args, string value)
    {
        foreach (string item in args)
        {
            // Exact, case-insensitive match of a whole argument; prefixes do not count.
            if (String.Equals(item, value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsAdministrator()
    {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    private static int RelaunchElevated(string workingDirectory)
    {
        try
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = Application.ExecutablePath;
            start.Arguments = "--elevated";
            start.WorkingDirectory = workingDirectory;
            // The "runas" verb needs the shell to start the process, hence UseShellExecute is true
            // and output cannot be redirected.
            start.UseShellExecute = true;
            start.Verb = "runas";
            Process.Start(start);
            // Returns right after starting the elevated copy without waiting, so this exit code
            // does not reflect the install result.
            return 0;
        }
        catch (Win32Exception exception)
        {
            // Error code 1223 is reported when the user declines the elevation prompt, and it gets
            // a friendlier message.
            ShowError(exception.NativeErrorCode == 1223
                ? "Administrator permission was cancelled. / 已取消管理员权限。"
                : exception.Message);
            return 3;
        }
    }

    private static CommandResult RunPowerShell(string arguments, string workingDirectory, int timeout)
    {
        // A fixed path under the system folder, so a different powershell.exe earlier on PATH is
        // never used.
        string executable = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        ProcessStartInfo start = new ProcessStartInfo();
        start.FileName = executable;
        start.Arguments = arguments;
        start.WorkingDirectory = workingDirectory;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.WindowStyle = ProcessWindowStyle.Hidden;
        // Both streams are read asynchronously so neither pipe buffer can fill and stall the child
        // while it waits to exit.
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;

        using (Process process = new Process())
        {
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();
            process.StartInfo = start;
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    // Data events arrive on thread-pool threads, so each builder is locked while
                    // appended.
                    lock (output)
                    {
                        output.AppendLine(e.Data);
                    }
                }
            };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    lock (error)
                    {
                        error.AppendLine(e.Data);
                    }
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!process.WaitForExit(timeout))
            {
                // The kill is best effort; the partial output is kept and exit code -1 marks the
                // timeout.
                try { process.Kill(); } catch { }
                return new CommandResult(-1, output.ToString(), "Timed out. " + error);
            }
            // The parameterless wait also waits for the asynchronous readers to drain, so the
            // output is complete before it is returned.
            process.WaitForExit();
            return new CommandResult(process.ExitCode, output.ToString(), error.ToString());
        }
    }

    private static string Quote(string value)
    {
        // Embedded quotes are backslash-escaped so the path stays a single argument for -File.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static string BuildError(string title, CommandResult result)
    {
        // Stderr is preferred and stdout is the fallback; for example, 2 500 characters of details
        // become the first 1 800 plus "...".
        string details = String.IsNullOrWhiteSpace(result.Error) ? result.Output : result.Error;
        if (details.Length > 1800)
        {
            details = details.Substring(0, 1800) + "...";
        }
        return title + ". Exit code=" + result.ExitCode + ".\r\n" + details.Trim();
    }

    private static void ShowError(string value)
    {
        ShowOnTop(value, MessageBoxIcon.Error);
    }

    /// <summary>
    /// A mutable holder filled by Install and ReadStatus and read by ShowResult; its string fields
    /// start as "" so the Length checks never meet null.
    /// </summary>
    private sealed class InstallOutcome
    {
        public int ProcessId;
        public bool Healthy;
        public string InstalledPath = "";
        public string Version = "";
        public readonly List<string> Stopped = new List<string>();
        public string ObserverStatus = "";
        public string DecisionTime = "";
        public string DecisionAction = "";
        public string LogHint = "";
        public string LockNote = "";
    }

    private sealed class ProgressForm : Form
    {
        private readonly Label label;

        public ProgressForm()
        {
            Text = WindowTitle;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Without a control box the user cannot close the window; it closes only through
            // CloseFromWorker.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 120);
            label = new Label();
            label.Dock = DockStyle.Fill;
            label.Padding = new Padding(16);
            label.TextAlign = ContentAlignment.MiddleLeft;
            ProgressBar bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Marquee;
            bar.Dock = DockStyle.Bottom;
            bar.Height = 18;
            Controls.Add(label);
            Controls.Add(bar);
        }

        public void SetText(string value)
        {
            // Before the handle exists the label is set directly; afterwards the change is
            // marshalled to the UI thread, because the worker calls this method.
            if (!IsHandleCreated)
            {
                label.Text = value;
                return;
            }
            BeginInvoke((MethodInvoker)delegate { label.Text = value; });
        }

        public void CloseFromWorker()
        {
            // With no handle nothing happens, which is why the worker is started only from the
            // Shown event.
            if (IsHandleCreated)
            {
                BeginInvoke((MethodInvoker)delegate { Close(); });
            }
        }
    }

    private sealed class CommandResult
    {
        public CommandResult(int code, string output, string error)
        {
            ExitCode = code;
            // Null output or error is stored as "", so callers can Split, Trim and check Length
            // without null checks.
            Output = output ?? "";
            Error = error ?? "";
        }

        public int ExitCode { get; private set; }
        public string Output { get; private set; }
        public string Error { get; private set; }
    }
}
