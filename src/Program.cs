using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace MeltaRia.Reporter
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // The script runner is checked before option parsing, so "--run-ps" never reaches
                // ParseOptions. It needs a script path in args[1].
                if (args != null && args.Length >= 2 && string.Equals(args[0], "--run-ps", StringComparison.OrdinalIgnoreCase))
                {
                    return RunHiddenPowerShell(args);
                }

                ReporterOptions options = ParseOptions(args);
                ReportEngine engine = new ReportEngine(
                    new HttpWebRequestTransport(),
                    new WindowsTaskSchedulerAdapter(),
                    null,
                    null);
                engine.Run(options);
                return 0;
            }
            catch (Exception ex)
            {
                TryWriteFallbackLog(ex);
                // A failing script run exits with 1, but a failing report run still exits with 0.
                // The exception is only recorded in the fallback log.
                if (args != null && args.Length >= 1 && string.Equals(args[0], "--run-ps", StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
                return 0;
            }
        }

        private static int RunHiddenPowerShell(string[] args)
        {
            string scriptPath = args[1];
            if (string.IsNullOrWhiteSpace(scriptPath) || !File.Exists(scriptPath))
            {
                return 1;
            }

            PathSecurity.AssertPlainPath(scriptPath);
            string psPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            if (!File.Exists(psPath))
            {
                // If the system copy is missing, the executable is resolved from PATH instead.
                psPath = "powershell.exe";
            }

            StringBuilder psArgs = new StringBuilder();
            psArgs.Append("-NoProfile -NonInteractive -ExecutionPolicy Bypass -File ");
            // The path is made absolute against the current directory here. Each further argument
            // is quoted separately and passed through in order.
            psArgs.Append(ReportEngine.QuoteArg(Path.GetFullPath(scriptPath)));
            for (int i = 2; i < args.Length; i++)
            {
                psArgs.Append(' ');
                psArgs.Append(ReportEngine.QuoteArg(args[i]));
            }

            ProcessStartInfo psi = new ProcessStartInfo(psPath, psArgs.ToString());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            using (Process p = new Process())
            {
                p.StartInfo = psi;
                StringBuilder stderr = new StringBuilder();
                // Both streams are redirected, so stdout must be drained even though it is
                // discarded. Otherwise a full pipe could block the script and WaitForExit would
                // never return.
                p.OutputDataReceived += delegate { };
                p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    // The length is checked before appending, so the captured text can go past
                    // 4096 by one line.
                    if (e.Data != null && stderr.Length < 4096)
                    {
                        stderr.AppendLine(e.Data);
                    }
                };
                if (!p.Start())
                {
                    return 1;
                }
                // Reading has to start before WaitForExit so that neither pipe fills while
                // waiting.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static ReporterOptions ParseOptions(string[] args)
        {
            ReporterOptions opt = new ReporterOptions();
            if (args == null)
            {
                return opt;
            }

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (string.Equals(a, "--send", StringComparison.OrdinalIgnoreCase))
                {
                    opt.Mode = "initial";
                }
                else if (string.Equals(a, "--retry", StringComparison.OrdinalIgnoreCase))
                {
                    opt.Mode = "retry";
                }
                else if (string.Equals(a, "--cleanup-tasks", StringComparison.OrdinalIgnoreCase))
                {
                    opt.Mode = "cleanup-tasks";
                }
                else if (string.Equals(a, "--allow-schedule", StringComparison.OrdinalIgnoreCase))
                {
                    opt.AllowSchedule = true;
                }
                else if (string.Equals(a, "--no-schedule", StringComparison.OrdinalIgnoreCase))
                {
                    opt.AllowSchedule = false;
                }
                else if (i + 1 < args.Length)
                {
                    if (string.Equals(a, "--mode", StringComparison.OrdinalIgnoreCase))
                    {
                        opt.Mode = args[++i];
                    }
                    else if (string.Equals(a, "--reports-dir", StringComparison.OrdinalIgnoreCase))
                    {
                        opt.ReportsDir = args[++i];
                    }
                    else if (string.Equals(a, "--log-dir", StringComparison.OrdinalIgnoreCase))
                    {
                        opt.LogDir = args[++i];
                    }
                    else if (string.Equals(a, "--profile", StringComparison.OrdinalIgnoreCase))
                    {
                        opt.ProfilePath = args[++i];
                    }
                    else if (string.Equals(a, "--endpoint", StringComparison.OrdinalIgnoreCase))
                    {
                        opt.EndpointOverride = args[++i];
                    }
                    else if (string.Equals(a, "--send-file", StringComparison.OrdinalIgnoreCase))
                    {
                        opt.SendFilePath = args[++i];
                    }
                    else if (string.Equals(a, "--task-name", StringComparison.OrdinalIgnoreCase))
                    {
                        opt.RetryTaskName = args[++i];
                    }
                    else if (string.Equals(a, "--legacy-task-name", StringComparison.OrdinalIgnoreCase))
                    {
                        opt.LegacyTaskName = args[++i];
                    }
                    else if (string.Equals(a, "--timeout-ms", StringComparison.OrdinalIgnoreCase))
                    {
                        // The timeout is clamped to 500..15000 ms, so 100 gives 500 and 20000
                        // gives 15000. A non-numeric value leaves TimeoutMs unchanged.
                        int t; if (int.TryParse(args[++i], out t)) opt.TimeoutMs = Math.Max(500, Math.Min(15000, t));
                    }
                }
            }
            return opt;
        }

        private static void TryWriteFallbackLog(Exception ex)
        {
            try
            {
                string logRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"MeltaRia\reports");
                Directory.CreateDirectory(logRoot);
                string line = string.Format(
                    CultureInfo.InvariantCulture,
                    "[{0}] mode=fallback outcome=error category=unhandled_exception detail=\"{1}\"{2}",
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
                    (ex.GetType().Name + ": " + ex.Message).Replace('\r', ' ').Replace('\n', ' ').Replace('"', '\''),
                    Environment.NewLine);
                // Any failure while logging is swallowed, so the exit code from Main is kept.
                File.AppendAllText(Path.Combine(logRoot, "reporting.log"), line, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }

    #region Transport DI

    public interface IReportTransport
    {
        TransportResult Send(string endpoint, string jsonBody, int timeoutMs);
    }

    public interface ITaskSchedulerAdapter
    {
        void ScheduleOneShotRetry(string taskName, string exePath, string arguments, DateTime startUtc, DateTime endUtc, string description);
        void DeleteTaskIfOwned(string taskName, string[] allowedDescriptions, string[] allowedActionSubstrings, bool stopFirst);
        bool TaskExists(string taskName);
    }
    #endregion

}
