using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace MeltaRia.Reporter.Tests
{
    // Shared test inputs: a valid event as the installer writes it, and fresh folders.
    internal static class Sample
    {
        public const string Endpoint = "https://meltaria-reports:8443/v1/installer-events";

        public static string EventJson(string eventId)
        {
            return "{\"schema_version\": 1, \"event_id\": \"" + eventId + "\"," +
                " \"session_id\": \"0b6d1e2f-3a4b-4c5d-8e9f-a0b1c2d3e4f5\", \"device_id\": \"9e8d7c6b-5a49-4382-a716-253443526170\"," +
                " \"device_fingerprint\": \"0f1e2d3c4b5a69788796a5b4c3d2e1f00f1e2d3c4b5a69788796a5b4c3d2e1f0\"," +
                " \"client_at\": \"2026-12-16T10:00:00Z\", \"consent_version\": \"2026-11-04.1\", \"diagnostics_consent\": true," +
                " \"network_consent\": true, \"source\": \"installer\", \"kind\": \"install_succeeded\", \"release_version\": \"1.4.0\"," +
                " \"channel\": \"organization\", \"host\": \"windows\", \"phase\": \"files\", \"error_code\": \"NONE\", \"error_type\": \"\"," +
                " \"component\": \"installer-maintenance\", \"duration_ms\": 5230, \"error_module\": \"\"," +
                " \"environment\": {\"os_family\": \"windows\", \"os_version\": \"10.0.19045\", \"architecture\": \"x64\"}," +
                " \"local_ips\": [\"192.168.1.20\"]}";
        }

        public static IDictionary<string, object> Event()
        {
            return (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(EventJson(Guid.NewGuid().ToString()));
        }

        // Writes a valid event into the queue folder and returns its path.
        public static string Queue(string reportsDir)
        {
            string id = Guid.NewGuid().ToString();
            Directory.CreateDirectory(reportsDir);
            string path = Path.Combine(reportsDir, id + ".event.json");
            File.WriteAllText(path, EventJson(id));
            return path;
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "meltaria-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static ReportRunSummary Status(string logDir)
        {
            return new JavaScriptSerializer().Deserialize<ReportRunSummary>(
                File.ReadAllText(Path.Combine(logDir, "reporting-status.json")));
        }
    }
}
