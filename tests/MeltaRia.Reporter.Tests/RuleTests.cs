using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace MeltaRia.Reporter.Tests
{
    // The rules the jobs rest on: response classification, endpoint and path checks, event
    // validation, argument quoting and the engine's error paths.
    public class RuleTests
    {
        [Theory]
        [InlineData(200, null, "{\"accepted\": true}", "accepted", false, true)]
        [InlineData(200, null, "{\"accepted\": false}", "reporting_paused", false, false)]
        [InlineData(200, null, "[true]", "invalid_response", false, false)]
        [InlineData(200, null, "not json", "invalid_response", false, false)]
        [InlineData(204, null, "", "http_client_rejected", false, false)]
        [InlineData(302, null, "", "unexpected_redirect", false, false)]
        [InlineData(400, null, "", "http_bad_request", false, false)]
        [InlineData(408, null, "", "network_timeout", true, false)]
        [InlineData(429, "30", "", "rate_limited", true, false)]
        [InlineData(503, null, "", "server_error", true, false)]
        public void ResponsesAreClassified(int status, string retryAfter, string body, string category, bool retryable, bool confirmed)
        {
            TransportResult result = HttpWebRequestTransport.InterpretRawResponse(status, retryAfter, body);
            Assert.Equal(category, result.Category);
            Assert.Equal(retryable, result.Retryable);
            Assert.Equal(confirmed, result.Confirmed);
            Assert.Equal(status == 429 ? 30 : 0, result.RetryAfterSeconds);
        }

        [Theory]
        [InlineData("120", 120)]
        [InlineData("-5", 0)]
        [InlineData("Wed, 16 Dec 2026 10:01:31 GMT", 91)]
        [InlineData("Wed, 16 Dec 2026 09:00:00 GMT", 0)]
        [InlineData("soon", 0)]
        [InlineData(null, 0)]
        public void RetryAfterIsReadAsSecondsOrDate(string header, int seconds)
        {
            DateTime now = new DateTime(2026, 12, 16, 10, 0, 0, 800, DateTimeKind.Utc);
            Assert.Equal(seconds, HttpWebRequestTransport.ParseRetryAfterSeconds(header, now));
        }

        [Theory]
        [InlineData(null, "Reporting endpoint must be")]
        [InlineData("http://reports.meltaria.net/v1", "Reporting endpoint must be")]
        [InlineData("https://127.0.0.1/v1", "Reporting endpoint must be")]
        [InlineData("https://user:pw@reports.meltaria.net/v1", "Reporting endpoint must be")]
        [InlineData("https://reports.meltaria.net/v1?x=1", "Reporting endpoint must be")]
        [InlineData("https://reports.example/v1", "placeholder host")]
        [InlineData("https://example.com/v1", "placeholder host")]
        [InlineData("https://configure-before-release.meltaria.net/v1", "placeholder host")]
        public void EndpointsThatAreNotPublicHttpsAreRefused(string url, string message)
        {
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => PathSecurity.ValidateHttpsEndpoint(url));
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void EndpointIsReturnedNormalized()
        {
            Assert.Equal("https://reports.meltaria.net/v1/events", PathSecurity.ValidateHttpsEndpoint("HTTPS://Reports.MeltaRia.net/v1/events"));
        }

        [Fact]
        public void LinkedFoldersAndEmptyPathsAreRefused()
        {
            string root = Sample.NewFolder();
            string target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
            string link = Path.Combine(root, "link");
            System.Diagnostics.Process.Start("ln", "-s " + target + " " + link).WaitForExit();

            PathSecurity.AssertPlainPath(Path.Combine(target, "not-yet", "file.json"));
            Assert.Throws<InvalidOperationException>(() => PathSecurity.AssertPlainPath(Path.Combine(link, "reports")));
            Assert.Throws<InvalidOperationException>(() => PathSecurity.AssertPlainPath(" "));
        }

        [Theory]
        [InlineData("extra_field", "1")]
        [InlineData("schema_version", "2")]
        [InlineData("source", "\"browser\"")]
        [InlineData("diagnostics_consent", "false")]
        [InlineData("event_id", "\"3F1C2A4E-8B7D-4C6E-9A0B-1D2E3F4A5B6C\"")]
        [InlineData("device_fingerprint", "\"abc\"")]
        [InlineData("kind", "\"install_paused\"")]
        [InlineData("error_type", "\"Other\"")]
        [InlineData("duration_ms", "1.5")]
        [InlineData("environment", "{\"user_name\": \"x\"}")]
        [InlineData("environment", "{\"os_version\": \"ten\"}")]
        [InlineData("local_ips", "[\"8.8.8.8\"]")]
        [InlineData("local_ips", "[\"2001:db8::1\"]")]
        [InlineData("local_ips", "\"10.0.0.1\"")]
        public void InvalidEventsAreRejectedUntouched(string key, string json)
        {
            IDictionary<string, object> evt = Sample.Event();
            evt[key] = new JavaScriptSerializer().DeserializeObject(json);
            string eventId;
            Assert.False(ReportValidator.TryValidateEvent(evt, false, out eventId));
            Assert.Null(eventId);
            Assert.Equal(true, evt["network_consent"]);
        }

        [Theory]
        [InlineData(true, true, 1)]
        [InlineData(true, false, 0)]
        [InlineData(false, true, 0)]
        public void LocalIpsAreKeptOnlyWithBothConsents(bool networkAllowed, bool eventConsent, int ipsKept)
        {
            IDictionary<string, object> evt = Sample.Event();
            evt["network_consent"] = eventConsent;
            string eventId;
            Assert.True(ReportValidator.TryValidateEvent(evt, networkAllowed, out eventId));
            Assert.Equal(evt["event_id"], eventId);
            Assert.Equal(ipsKept, ((object[])evt["local_ips"]).Length);
            Assert.Equal(networkAllowed && eventConsent, evt["network_consent"]);
        }

        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("C:\\my dir\\", "\"C:\\my dir\\\\\"")]
        [InlineData("a\\b c", "\"a\\b c\"")]
        [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
        [InlineData("x\\\"y", "\"x\\\\\\\"y\"")]
        public void ArgumentsAreQuotedForWindowsParsing(string arg, string quoted)
        {
            Assert.Equal(quoted, ReportEngine.QuoteArg(arg));
        }

        [Fact]
        public void RefusedEndpointKeepsTheQueue()
        {
            string root = Sample.NewFolder();
            string queued = Sample.Queue(Path.Combine(root, "reports"));
            File.WriteAllText(Path.Combine(root, "reporting-profile.json"), "{\"reporting_endpoint\": \"https://reports.configure-before-release.invalid/v1\"}");

            ReportRunSummary summary = new ReportEngine(new HttpWebRequestTransport(), new RecordingScheduler(), null, root).Run(new ReporterOptions());

            Assert.Equal("error", summary.Outcome);
            Assert.Equal("invalid_endpoint", summary.Category);
            Assert.Equal(1, summary.RemainingCount);
            Assert.True(File.Exists(queued));
        }

        [Fact]
        public void UnreadableAndInvalidRecordsAreDeletedAndCounted()
        {
            string root = Sample.NewFolder();
            string reports = Directory.CreateDirectory(Path.Combine(root, "reports")).FullName;
            File.WriteAllText(Path.Combine(reports, "a.event.json"), "{\"schema_version\": 1}");
            File.WriteAllText(Path.Combine(reports, "b.event.json"), "not json");

            ReportRunSummary summary = new ReportEngine(new HttpWebRequestTransport(), new RecordingScheduler(), null, root)
                .Run(new ReporterOptions { EndpointOverride = Sample.Endpoint });

            Assert.Equal("idle", summary.Outcome);
            Assert.Equal("no_records", summary.Category);
            Assert.Contains("2 invalid", summary.Detail);
            Assert.Empty(Directory.GetFiles(reports, "*.event.json"));
            Assert.Equal(summary.Detail, Sample.Status(reports).Detail);
        }

        [Fact]
        public void UnknownModeIsAnError()
        {
            ReportRunSummary summary = new ReportEngine(null, null, null, Sample.NewFolder()).Run(new ReporterOptions { Mode = "upload" });
            Assert.Equal("error", summary.Outcome);
            Assert.Equal("unknown_mode", summary.Category);
        }
    }
}
