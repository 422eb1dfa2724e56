using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MeltaRia.Reporter
{
    // ---------------------------------------------------------------------
    // Orchestration: queue, send, purge, status and log for one run
    // ---------------------------------------------------------------------
    public sealed class ReportEngine
    {
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.fffffff'Z'";
        private const string QueueSuffix = ".event.json";
        private const string TaskDescription = "MeltaRia diagnostic report retry";

        private readonly IReportTransport transport;
        private readonly ITaskSchedulerAdapter scheduler;
        private readonly Func<DateTime> utcNow;
        private readonly string dataRoot;

        public ReportEngine(IReportTransport transport, ITaskSchedulerAdapter scheduler, Func<DateTime> utcNow, string dataRoot)
        {
            this.transport = transport;
            this.scheduler = scheduler;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            this.dataRoot = dataRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaRia");
        }

        public ReportRunSummary Run(ReporterOptions options)
        {
            DateTime now = this.utcNow();
            options.ReportsDir = options.ReportsDir ?? Path.Combine(this.dataRoot, "reports");
            options.LogDir = options.LogDir ?? options.ReportsDir;
            options.ProfilePath = options.ProfilePath ?? Path.Combine(this.dataRoot, "reporting-profile.json");
            options.RetryTaskName = options.RetryTaskName ?? "MeltaRia Report Retry";
            options.LegacyTaskName = options.LegacyTaskName ?? "MeltaRiaReporterRetry";
            options.ReporterExePath = options.ReporterExePath ?? typeof(ReportEngine).Assembly.Location;

            // A refused path throws before anything is read or written; Program's fallback log
            // records it.
            PathSecurity.AssertPlainPath(options.ReportsDir);
            PathSecurity.AssertPlainPath(options.LogDir);
            PathSecurity.AssertPlainPath(options.ProfilePath);
            if (options.SendFilePath != null)
            {
                PathSecurity.AssertPlainPath(options.SendFilePath);
            }

            ReportRunSummary summary = new ReportRunSummary
            {
                CheckedAtUtc = FormatUtc(now),
                Mode = options.Mode,
                MaxRetries = options.MaxRetries
            };
            // A task is ours when it carries our description or starts this executable.
            string[] ownDescriptions = new[] { TaskDescription };
            string[] ownActions = new[] { Path.GetFileName(options.ReporterExePath) };
            if (options.Mode == "initial" || options.Mode == "retry")
            {
                this.SendQueue(options, summary, now);
                if (!summary.TaskScheduled)
                {
                    this.scheduler.DeleteTaskIfOwned(options.RetryTaskName, ownDescriptions, ownActions, false);
                }
            }
            else if (options.Mode == "cleanup-tasks")
            {
                // The uninstaller's call: both task names go, and the queue is left alone.
                this.scheduler.DeleteTaskIfOwned(options.RetryTaskName, ownDescriptions, ownActions, true);
                this.scheduler.DeleteTaskIfOwned(options.LegacyTaskName, ownDescriptions, ownActions, true);
                summary.TaskScheduled = this.scheduler.TaskExists(options.RetryTaskName) ||
                    this.scheduler.TaskExists(options.LegacyTaskName);
                summary.Outcome = summary.TaskScheduled ? "cleanup_incomplete" : "cleaned";
            }
            else
            {
                summary.Outcome = "error";
                summary.Category = "unknown_mode";
                summary.Detail = "Unknown mode: " + options.Mode;
            }
            this.WriteStatusAndLog(options, summary);
            return summary;
        }

        private void SendQueue(ReporterOptions options, ReportRunSummary summary, DateTime now)
        {
            Directory.CreateDirectory(options.ReportsDir);
            // An initial run opens the retry window; a retry run goes on only inside the window
            // that the last status carries.
            DateTime windowEnd = now.AddHours(options.MaxWindowHours);
            if (options.Mode == "retry")
            {
                IDictionary<string, object> last = ReadJsonObject(Path.Combine(options.LogDir, "reporting-status.json"));
                object lastRetries;
                long retries;
                if (!DateTime.TryParseExact(ReportValidator.GetString(last, "WindowExpiresUtc"), TimeFormat, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out windowEnd) ||
                    windowEnd <= now)
                {
                    summary.Outcome = "stopped";
                    summary.Category = "retry_window_closed";
                    summary.Detail = "Retry window closed; nothing sent";
                    summary.RemainingCount = Directory.GetFiles(options.ReportsDir, "*" + QueueSuffix).Length;
                    return;
                }
                last.TryGetValue("RetriesExecuted", out lastRetries);
                ReportValidator.TryGetInt64(lastRetries, out retries);
                summary.RetriesExecuted = (int)retries + 1;
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            IDictionary<string, object> profile = ReadJsonObject(options.ProfilePath);
            object consent;
            bool networkAllowed = profile.TryGetValue("network_consent", out consent) && consent is bool && (bool)consent;

            // The given event joins the queue only once the validator has accepted (and scrubbed)
            // it; the file itself is left where it is.
            int invalid = 0;
            string eventId;
            if (options.SendFilePath != null)
            {
                IDictionary<string, object> evt = ReadJsonObject(options.SendFilePath);
                if (ReportValidator.TryValidateEvent(evt, networkAllowed, out eventId))
                {
                    File.WriteAllText(Path.Combine(options.ReportsDir, eventId + QueueSuffix), serializer.Serialize(evt), new UTF8Encoding(false));
                }
                else
                {
                    invalid++;
                }
            }

            // Records that can't be read or validated can never be sent, so they are deleted.
            List<string> files = new List<string>();
            List<object> events = new List<object>();
            foreach (string file in Directory.GetFiles(options.ReportsDir, "*" + QueueSuffix))
            {
                IDictionary<string, object> evt = ReadJsonObject(file);
                if (ReportValidator.TryValidateEvent(evt, networkAllowed, out eventId))
                {
                    files.Add(file);
                    events.Add(evt);
                }
                else
                {
                    File.Delete(file);
                    invalid++;
                }
            }
            string invalidNote = invalid > 0 ? "; " + invalid + " invalid record(s) dropped" : "";

            string endpoint;
            try
            {
                endpoint = PathSecurity.ValidateHttpsEndpoint(
                    options.EndpointOverride ?? ReportValidator.GetString(profile, "reporting_endpoint"));
            }
            catch (InvalidOperationException ex)
            {
                summary.Outcome = "error";
                summary.Category = "invalid_endpoint";
                summary.Detail = ex.Message + invalidNote;
                summary.RemainingCount = files.Count;
                return;
            }

            if (events.Count == 0)
            {
                summary.Outcome = "idle";
                summary.Category = "no_records";
                summary.Detail = "No valid records to send" + invalidNote;
                return;
            }

            Dictionary<string, object> batch = new Dictionary<string, object>();
            batch["events"] = events;
            TransportResult result = this.transport.Send(endpoint, serializer.Serialize(batch), options.TimeoutMs);
            summary.HttpStatus = result.HttpStatus;
            summary.Category = result.Category;
            summary.Detail = result.Detail + invalidNote;
            if (result.Confirmed)
            {
                // Purge only what the service confirmed.
                foreach (string file in files)
                {
                    File.Delete(file);
                }
                summary.ConfirmedCount = files.Count;
                summary.Outcome = "confirmed";
            }
            else
            {
                summary.RemainingCount = files.Count;
                summary.Outcome = "stopped";
                if (result.Retryable)
                {
                    this.PlanRetry(options, summary, now, windowEnd, result.RetryAfterSeconds);
                }
            }
        }

        private void PlanRetry(ReporterOptions options, ReportRunSummary summary, DateTime now, DateTime windowEnd, int retryAfterSeconds)
        {
            // The backoff doubles with each retry run; a later Retry-After from the service wins.
            DateTime next = now.AddMinutes(15 * Math.Pow(2, summary.RetriesExecuted));
            if (now.AddSeconds(retryAfterSeconds) > next)
            {
                next = now.AddSeconds(retryAfterSeconds);
            }
            summary.Outcome = "pending";
            if (!options.AllowSchedule)
            {
                return;
            }
            if (summary.RetriesExecuted >= options.MaxRetries || next >= windowEnd)
            {
                summary.Outcome = "exhausted";
                return;
            }

            StringBuilder arguments = new StringBuilder("--retry --allow-schedule");
            string[] valued = new[]
            {
                "--reports-dir", options.ReportsDir, "--log-dir", options.LogDir, "--profile", options.ProfilePath,
                "--task-name", options.RetryTaskName, "--timeout-ms", options.TimeoutMs.ToString(CultureInfo.InvariantCulture),
                "--endpoint", options.EndpointOverride
            };
            for (int i = 0; i < valued.Length; i += 2)
            {
                if (valued[i + 1] != null)
                {
                    arguments.Append(' ').Append(valued[i]).Append(' ').Append(QuoteArg(valued[i + 1]));
                }
            }
            try
            {
                this.scheduler.ScheduleOneShotRetry(options.RetryTaskName, options.ReporterExePath, arguments.ToString(), next, windowEnd, TaskDescription);
            }
            catch (Exception ex)
            {
                summary.Detail += "; retry not scheduled: " + ex.Message;
                return;
            }
            summary.Outcome = "retry_scheduled";
            summary.TaskScheduled = true;
            summary.ScheduledNextUtc = FormatUtc(next);
            summary.WindowExpiresUtc = FormatUtc(windowEnd);
        }

        private void WriteStatusAndLog(ReporterOptions options, ReportRunSummary summary)
        {
            Directory.CreateDirectory(options.LogDir);
            UTF8Encoding utf8 = new UTF8Encoding(false);
            File.WriteAllText(Path.Combine(options.LogDir, "reporting-status.json"), new JavaScriptSerializer().Serialize(summary), utf8);
            string line = String.Format(
                CultureInfo.InvariantCulture,
                "[{0}] mode={1} outcome={2} category={3} http={4} confirmed={5} remaining={6} detail=\"{7}\"{8}",
                summary.CheckedAtUtc,
                summary.Mode,
                summary.Outcome,
                summary.Category,
                summary.HttpStatus,
                summary.ConfirmedCount,
                summary.RemainingCount,
                (summary.Detail ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('"', '\''),
                Environment.NewLine);
            File.AppendAllText(Path.Combine(options.LogDir, "reporting.log"), line, utf8);
        }

        // Empty when the file is absent, unreadable or not a JSON object.
        private static IDictionary<string, object> ReadJsonObject(string path)
        {
            try
            {
                return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as IDictionary<string, object> ??
                    new Dictionary<string, object>();
            }
            catch (Exception)
            {
                return new Dictionary<string, object>();
            }
        }

        private static string FormatUtc(DateTime utc)
        {
            return utc.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        // Windows' command-line parsing gives the quoted argument back unchanged: backslashes are
        // literal unless they stand before a quote, where each one must be doubled.
        public static string QuoteArg(string arg)
        {
            if (!String.IsNullOrEmpty(arg) && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(c);
                backslashes = 0;
            }
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }
    }
}
