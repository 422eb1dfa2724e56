using System;
using System.IO;
using Xunit;

namespace MeltaRia.Reporter.Tests
{
    // The jobs, started through Program.Main as the installer starts them.
    public class JobTests
    {
        [Fact]
        public void SendUploadsQueuedAndGivenEventsAndPurgesThem()
        {
            string root = Sample.NewFolder();
            string reports = Path.Combine(root, "reports");
            Sample.Queue(reports);
            string sendFile = Path.Combine(root, "event.json");
            File.WriteAllText(sendFile, Sample.EventJson(Guid.NewGuid().ToString()));

            int exit = Program.Main(new[] { "--send", "--send-file", sendFile, "--endpoint", Sample.Endpoint,
                "--reports-dir", reports, "--profile", Path.Combine(root, "profile.json") });

            ReportRunSummary status = Sample.Status(reports);
            Assert.Equal(0, exit);
            Assert.Equal("confirmed", status.Outcome);
            Assert.Equal(2, status.ConfirmedCount);
            Assert.Empty(Directory.GetFiles(reports, "*.event.json"));
            Assert.True(File.Exists(sendFile));
            Assert.Contains("outcome=confirmed", File.ReadAllText(Path.Combine(reports, "reporting.log")));
        }

        [Fact]
        public void ScheduleAttemptWithoutTaskSchedulerEndsPending()
        {
            string reports = Path.Combine(Sample.NewFolder(), "reports");
            Sample.Queue(reports);

            Program.Main(new[] { "--send", "--allow-schedule", "--endpoint", "https://meltaria-reports:8444/v1/installer-events",
                "--reports-dir", reports, "--timeout-ms", "2000" });

            ReportRunSummary status = Sample.Status(reports);
            Assert.Equal("pending", status.Outcome);
            Assert.False(status.TaskScheduled);
            Assert.Contains("retry not scheduled: ", status.Detail);
            Assert.Equal(1, status.RemainingCount);
        }

        [Fact]
        public void RunPsPassesArgumentsUnchangedAndReturnsTheScriptsExitCode()
        {
            string folder = Sample.NewFolder();
            string script = Path.Combine(folder, "args.ps1");
            File.WriteAllText(script, "param([string]$First, [string]$Second)\n" +
                "Set-Content -Path (Join-Path $PSScriptRoot 'args.txt') -Value @($First, $Second) -Encoding utf8\nexit 3\n");
            string[] given = { "two words", "say \"hi\" C:\\dir\\" };

            Assert.Equal(3, Program.Main(new[] { "--run-ps", script, given[0], given[1] }));
            Assert.Equal(given, File.ReadAllLines(Path.Combine(folder, "args.txt")));
            Assert.Equal(1, Program.Main(new[] { "--run-ps", Path.Combine(folder, "missing.ps1"), "x" }));
        }
    }
}
