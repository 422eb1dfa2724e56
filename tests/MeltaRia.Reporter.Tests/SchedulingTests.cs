using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MeltaRia.Reporter.Tests
{
    // A scheduler of the tests' own: records what the engine asks; a task exists from its
    // scheduling until it is deleted, unless it belongs to somebody else.
    internal sealed class RecordingScheduler : ITaskSchedulerAdapter
    {
        public readonly List<string> Scheduled = new List<string>();
        public readonly List<string> Deleted = new List<string>();
        public readonly HashSet<string> Existing = new HashSet<string>();
        public readonly HashSet<string> Foreign = new HashSet<string>();
        public DateTime Start;
        public DateTime End;

        public void ScheduleOneShotRetry(string taskName, string exePath, string arguments, DateTime startUtc, DateTime endUtc, string description)
        {
            this.Scheduled.Add(taskName + " " + Path.GetFileName(exePath) + " " + arguments);
            this.Existing.Add(taskName);
            this.Start = startUtc;
            this.End = endUtc;
        }

        public void DeleteTaskIfOwned(string taskName, string[] allowedDescriptions, string[] allowedActionSubstrings, bool stopFirst)
        {
            this.Deleted.Add(taskName + (stopFirst ? " (stop first)" : ""));
            if (!this.Foreign.Contains(taskName))
            {
                this.Existing.Remove(taskName);
            }
        }

        public bool TaskExists(string taskName)
        {
            return this.Existing.Contains(taskName);
        }
    }

    internal sealed class FixedTransport : IReportTransport
    {
        public TransportResult Result;

        public TransportResult Send(string endpoint, string jsonBody, int timeoutMs)
        {
            return this.Result;
        }
    }

    public class SchedulingTests
    {
        private static readonly DateTime Start = new DateTime(2026, 12, 16, 10, 0, 0, DateTimeKind.Utc);
        // A port of the stand-in's host where nothing listens: every send fails and may be retried.
        private const string ClosedEndpoint = "https://meltaria-reports:8444/v1/installer-events";

        [Fact]
        public void RetriesBackOffInsideTheWindowAndStopAfterIt()
        {
            string root = Path.Combine(Sample.NewFolder(), "with space");
            Sample.Queue(Path.Combine(root, "reports"));
            DateTime now = Start;
            RecordingScheduler scheduler = new RecordingScheduler();
            ReportEngine engine = new ReportEngine(new HttpWebRequestTransport(), scheduler, () => now, root);

            ReportRunSummary initial = engine.Run(new ReporterOptions { AllowSchedule = true, EndpointOverride = ClosedEndpoint });
            Assert.Equal("retry_scheduled", initial.Outcome);
            Assert.Single(scheduler.Scheduled);
            Assert.Equal(Start.AddMinutes(15), scheduler.Start);
            Assert.Equal(Start.AddHours(24), scheduler.End);
            Assert.Contains("--retry --allow-schedule --reports-dir \"" + Path.Combine(root, "reports") + "\"", scheduler.Scheduled[0]);
            Assert.Contains("--endpoint " + ClosedEndpoint, scheduler.Scheduled[0]);
            Assert.StartsWith("MeltaRia Report Retry MeltaRia.Reporter.exe", scheduler.Scheduled[0]);

            now = Start.AddMinutes(20);
            ReportRunSummary retry = engine.Run(new ReporterOptions { Mode = "retry", AllowSchedule = true, EndpointOverride = ClosedEndpoint });
            Assert.Equal("retry_scheduled", retry.Outcome);
            Assert.Equal(1, retry.RetriesExecuted);
            Assert.Equal(now.AddMinutes(30), scheduler.Start);
            Assert.Equal(Start.AddHours(24), scheduler.End);

            now = Start.AddHours(25);
            ReportRunSummary late = engine.Run(new ReporterOptions { Mode = "retry", AllowSchedule = true, EndpointOverride = ClosedEndpoint });
            Assert.Equal("stopped", late.Outcome);
            Assert.Equal("retry_window_closed", late.Category);
            Assert.Equal(1, late.RemainingCount);
            Assert.Equal(2, scheduler.Scheduled.Count);
            Assert.Equal(new[] { "MeltaRia Report Retry" }, scheduler.Deleted);
            Assert.False(scheduler.TaskExists("MeltaRia Report Retry"));
        }

        [Theory]
        [InlineData(true, 3600, "retry_scheduled")]
        [InlineData(true, 90000, "exhausted")]
        [InlineData(false, 3600, "pending")]
        public void RetryAfterOutlastingTheBackoffSetsTheNextStart(bool allowSchedule, int retryAfter, string outcome)
        {
            string root = Sample.NewFolder();
            Sample.Queue(Path.Combine(root, "reports"));
            RecordingScheduler scheduler = new RecordingScheduler();
            FixedTransport transport = new FixedTransport { Result = HttpWebRequestTransport.InterpretRawResponse(429, retryAfter.ToString(), "") };

            ReportRunSummary summary = new ReportEngine(transport, scheduler, () => Start, root)
                .Run(new ReporterOptions { AllowSchedule = allowSchedule, EndpointOverride = Sample.Endpoint });

            Assert.Equal(outcome, summary.Outcome);
            Assert.Equal(outcome == "retry_scheduled", summary.TaskScheduled);
            if (summary.TaskScheduled)
            {
                Assert.Equal(Start.AddSeconds(retryAfter), scheduler.Start);
                Assert.Equal("2026-12-16T11:00:00.0000000Z", summary.ScheduledNextUtc);
            }
            else
            {
                Assert.Equal(new[] { "MeltaRia Report Retry" }, scheduler.Deleted);
            }
        }

        [Fact]
        public void NoRetryIsScheduledOnceTheRetriesAreUsedUp()
        {
            string root = Sample.NewFolder();
            Sample.Queue(Path.Combine(root, "reports"));
            RecordingScheduler scheduler = new RecordingScheduler();
            ReportEngine engine = new ReportEngine(new HttpWebRequestTransport(), scheduler, () => Start, root);
            engine.Run(new ReporterOptions { AllowSchedule = true, EndpointOverride = ClosedEndpoint });

            ReportRunSummary summary = engine.Run(new ReporterOptions { Mode = "retry", AllowSchedule = true, MaxRetries = 1, EndpointOverride = ClosedEndpoint });

            Assert.Equal("exhausted", summary.Outcome);
            Assert.Single(scheduler.Scheduled);
        }

        [Theory]
        [InlineData(false, "cleaned")]
        [InlineData(true, "cleanup_incomplete")]
        public void CleanupRemovesBothTasksAndLeavesTheQueue(bool legacyIsForeign, string outcome)
        {
            string root = Sample.NewFolder();
            string queued = Sample.Queue(Path.Combine(root, "reports"));
            RecordingScheduler scheduler = new RecordingScheduler();
            scheduler.Existing.Add("MeltaRia Report Retry");
            scheduler.Existing.Add("MeltaRiaReporterRetry");
            if (legacyIsForeign)
            {
                scheduler.Foreign.Add("MeltaRiaReporterRetry");
            }

            ReportRunSummary summary = new ReportEngine(null, scheduler, null, root).Run(new ReporterOptions { Mode = "cleanup-tasks" });

            Assert.Equal(outcome, summary.Outcome);
            Assert.Equal(legacyIsForeign, summary.TaskScheduled);
            Assert.Equal(new[] { "MeltaRia Report Retry (stop first)", "MeltaRiaReporterRetry (stop first)" }, scheduler.Deleted);
            Assert.True(File.Exists(queued));
        }
    }
}
