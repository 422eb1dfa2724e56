/*
 * Validates installer telemetry events against fixed allowlists, vets local paths and the
 * reporting endpoint, and posts JSON batches over HTTPS, turning every outcome into a
 * TransportResult. ReportValidator.TryValidateEvent checks one deserialized event dictionary and,
 * on success, rewrites its network fields in place. HttpWebRequestTransport.Send performs the POST
 * under a watchdog timer and passes any HTTP response, including error statuses surfaced through
 * WebException, to InterpretResponse. InterpretResponse reads a bounded body and hands status,
 * Retry-After header and body to InterpretRawResponse, which alone decides the Confirmed and
 * Retryable flags. ReporterOptions and ReportRunSummary are plain property bags for run settings
 * and run outcomes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace MeltaRia.Reporter
{
    // ---------------------------------------------------------------------
    // Result types
    // ---------------------------------------------------------------------
    public sealed class TransportResult
    {
        /// <summary>
        /// Zero whenever no HTTP response was received, such as on DNS, TLS, timeout or other
        /// transport failures; otherwise the numeric status the server returned.
        /// </summary>
        public int HttpStatus { get; set; }
        /// <summary>
        /// Short machine label for the outcome, for example "accepted", "rate_limited",
        /// "server_error", "tls_error" or "http_forbidden".
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// True only for 429, 408, 5xx and the network-level failure categories; 200 responses,
        /// redirects and the other client errors all come back with this false.
        /// </summary>
        public bool Retryable { get; set; }
        // Confirmed = end-to-end delivery confirmed. Only an HTTP 200
        // response that was successfully parsed as JSON and contained an
        // "accepted" boolean of true may set this flag (accepted == true).
        // accepted == false, malformed 2xx bodies, redirects, and HTTP 408
        // must never produce Confirmed == true, or confirmed records can be
        // purged without real delivery.
        public bool Confirmed { get; set; }
        /// <summary>
        /// Filled in only for HTTP 429, from the Retry-After header; it stays 0 for every other
        /// result, and also for a 429 whose header is missing or unparseable.
        /// </summary>
        public int RetryAfterSeconds { get; set; }
        /// <summary>
        /// Human-readable explanation meant for logs; no decision in this code reads it.
        /// </summary>
        public string Detail { get; set; }
    }

    // ---------------------------------------------------------------------
    // Configuration and orchestration types
    // ---------------------------------------------------------------------
    public sealed class ReporterOptions
    {
        public string Mode { get; set; }
        public bool AllowSchedule { get; set; }
        public string ReportsDir { get; set; }
        public string LogDir { get; set; }
        public string ProfilePath { get; set; }
        public string EndpointOverride { get; set; }
        public string SendFilePath { get; set; }
        public string RetryTaskName { get; set; }
        public string LegacyTaskName { get; set; }
        public string ReporterExePath { get; set; }
        public int TimeoutMs { get; set; }
        public int MaxRetries { get; set; }
        public int MaxWindowHours { get; set; }

        /// <summary>
        /// Defaults: mode "initial", a 4000 ms transport timeout, 3 retries and a 24-hour window;
        /// every path and name property stays null until it is set.
        /// </summary>
        public ReporterOptions()
        {
            this.Mode = "initial";
            this.TimeoutMs = 4000;
            this.MaxRetries = 3;
            this.MaxWindowHours = 24;
        }
    }

    /// <summary>
    /// Flat record of one reporting run; timestamps are kept as strings rather than DateTime
    /// values.
    /// </summary>
    public sealed class ReportRunSummary
    {
        public string CheckedAtUtc { get; set; }
        public string Mode { get; set; }
        public string Outcome { get; set; }
        public int HttpStatus { get; set; }
        public string Category { get; set; }
        public int ConfirmedCount { get; set; }
        public int RemainingCount { get; set; }
        public int RetriesExecuted { get; set; }
        public int MaxRetries { get; set; }
        public string ScheduledNextUtc { get; set; }
        public string WindowExpiresUtc { get; set; }
        public bool TaskScheduled { get; set; }
        public string Detail { get; set; }
    }

    // ---------------------------------------------------------------------
    // Path security helpers
    // ---------------------------------------------------------------------
    internal static class PathSecurity
    {
        /// <summary>
        /// Throws if the path or any existing ancestor directory is a reparse point (junction or
        /// symbolic link); components that do not exist yet are skipped, so a not-yet-created
        /// target file passes as long as its existing parents are plain.
        /// </summary>
        public static void AssertPlainPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("Path must not be empty.");
            }

            // GetFullPath resolves relative segments first, so "..\x" is checked against the
            // directory it actually points to; trimming the trailing backslash keeps a directory
            // path from being treated as its own child.
            string full = Path.GetFullPath(path).TrimEnd('\\');
            string current = full;
            while (!String.IsNullOrEmpty(current))
            {
                // File.GetAttributes would throw on a missing path, so only entries that exist are
                // inspected.
                if (Directory.Exists(current) || File.Exists(current))
                {
                    FileAttributes attrs = File.GetAttributes(current);
                    if ((attrs & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new InvalidOperationException(
                            "Linked directory or file is not allowed: " + current);
                    }
                }
                // Walks one level up each pass, for example C:\data\reports\file.json, then
                // C:\data\reports, then C:\data, then the drive root, stopping when no parent is
                // returned.
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Returns the normalized absolute URI only when the URL is absolute, uses https, is not a
        /// loopback address, carries no user info, query or fragment, and does not name a
        /// placeholder host; any failure throws InvalidOperationException.
        /// </summary>
        public static string ValidateHttpsEndpoint(string url)
        {
            Uri uri;
            bool validUri = Uri.TryCreate(url, UriKind.Absolute, out uri);
            bool httpsScheme = validUri &&
                String.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);
            // uri stays null when TryCreate fails, so the null check lets this line run without
            // throwing and the combined test below reports the failure instead.
            bool loopbackHost = uri != null && uri.IsLoopback;
            bool embeddedCredentials = validUri && !String.IsNullOrEmpty(uri.UserInfo);
            bool hasQueryOrFragment = validUri &&
                ((uri.Query != null && uri.Query.Length > 0) ||
                 (uri.Fragment != null && uri.Fragment.Length > 0));
            if (!validUri || !httpsScheme || loopbackHost || embeddedCredentials || hasQueryOrFragment)
            {
                throw new InvalidOperationException(
                    "Reporting endpoint must be an absolute public HTTPS URL " +
                    "without credentials, query, or fragment.");
            }

            // Host is lowercased so the placeholder patterns below need no case-insensitive
            // option.
            string host = uri.Host.ToLowerInvariant();
            // Anchoring on a start or dot boundary rejects whole labels only: "api.example.com"
            // and "build.test" are rejected, while "myexample.com" passes because "myexample" is
            // not the label "example".
            if (Regex.IsMatch(host, @"(^|\.)(example|invalid|test|localhost)$") ||
                Regex.IsMatch(host, @"(^|\.)example\.(com|org|net)$") ||
                host.IndexOf("configure-before-release", StringComparison.Ordinal) >= 0)
            {
                throw new InvalidOperationException(
                    "Reporting endpoint contains a placeholder host.");
            }

            // AbsoluteUri is the parsed, canonical form, so callers get a normalized string rather
            // than the raw input.
            return uri.AbsoluteUri;
        }
    }

    // ---------------------------------------------------------------------
    // Validator
    // ---------------------------------------------------------------------
    internal static class ReportValidator
    {
        /// <summary>
        /// All patterns are anchored with ^ and $, so a value must match in full; the UUID and
        /// SHA-256 patterns accept lowercase hex only.
        /// </summary>
        private static readonly Regex UuidRegex = new Regex(
            @"^[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}$",
            RegexOptions.Compiled);
        private static readonly Regex Sha256Regex = new Regex(
            @"^[a-f0-9]{64}$",
            RegexOptions.Compiled);
        private static readonly Regex ReleaseVersionRegex = new Regex(
            @"^[A-Za-z0-9._-]{1,40}$",
            RegexOptions.Compiled);
        /// <summary>
        /// Allows only digits and dots, up to 32 characters, and the empty string as well.
        /// </summary>
        private static readonly Regex DottedVersionRegex = new Regex(
            @"^[0-9.]{0,32}$",
            RegexOptions.Compiled);
        private static readonly Regex OfficeProductRegex = new Regex(
            @"^[A-Za-z0-9,._-]{0,120}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Key allowlist checked before any value check; a key outside this set rejects the whole
        /// event even if every other field is valid.
        /// </summary>
        private static readonly HashSet<string> AllowedEventKeys = new HashSet<string>(new[] {
            "schema_version", "event_id", "session_id", "device_id", "device_fingerprint",
            "client_at", "consent_version", "diagnostics_consent", "network_consent",
            "source", "kind", "release_version", "channel", "host", "phase",
            "error_code", "error_type", "component", "duration_ms", "environment", "local_ips",
            "native_error", "error_module", "error_line", "error_column"
        }, StringComparer.Ordinal);
        private static readonly HashSet<string> AllowedKinds = new HashSet<string>(new[] {
            "environment_checked", "compatibility_blocked", "install_started", "install_succeeded",
            "install_failed", "repair_succeeded", "repair_failed",
            "uninstall_succeeded", "uninstall_failed"
        }, StringComparer.Ordinal);
        private static readonly HashSet<string> AllowedPhases = new HashSet<string>(new[] {
            "environment", "files", "catalog", "welcome", "activation", "uninstall"
        }, StringComparer.Ordinal);
        private static readonly HashSet<string> AllowedErrorCodes = new HashSet<string>(new[] {
            "NONE", "UNSUPPORTED_WINDOWS", "UNSUPPORTED_ARCH", "POWERSHELL_REQUIRED",
            "WORD_NOT_FOUND", "WORD_UNSUPPORTED", "WEBVIEW_MISSING", "WEBVIEW_OUTDATED",
            "CATALOG_ACCESS_DENIED", "CATALOG_PATH_MISSING", "CATALOG_COLLISION",
            "CATALOG_PERMISSION_FAILED",
            "WELCOME_DOCUMENT_FAILED", "OFFICE_BUSY", "INSTALLATION_FAILED"
        }, StringComparer.Ordinal);
        private static readonly HashSet<string> AllowedChannels = new HashSet<string>(new[] {
            "pilotCatalog", "organization", "marketplace"
        }, StringComparer.Ordinal);
        /// <summary>
        /// The empty string is a member so that an event with no error_module, which GetString
        /// turns into "", still passes.
        /// </summary>
        private static readonly HashSet<string> AllowedErrorModules = new HashSet<string>(new[] {
            "", "managed-catalog.ps1", "prepare-onboarding.ps1",
            "prepare-welcome-document.ps1", "ensure-webview2.ps1",
            "maintenance-actions.ps1", "installer-maintenance.ps1",
            "release-common.ps1", "client-environment.ps1"
        }, StringComparer.Ordinal);
        /// <summary>
        /// Events must carry exactly this consent_version string, compared ordinally.
        /// </summary>
        private const string PolicyVersion = "2026-11-04.1";

        /// <summary>
        /// Accepts only boxed int, long, short or byte values; doubles, decimals and numeric
        /// strings such as "1" return false with result 0.
        /// </summary>
        public static bool TryGetInt64(object value, out long result)
        {
            if (value is int) { result = (int)value; return true; }
            if (value is long) { result = (long)value; return true; }
            if (value is short) { result = (short)value; return true; }
            if (value is byte) { result = (byte)value; return true; }
            result = 0;
            return false;
        }

        /// <summary>
        /// Returns null both when the key is absent and when its value is not a string, so callers
        /// cannot tell those two cases apart.
        /// </summary>
        public static string GetString(IDictionary<string, object> dict, string key)
        {
            object value;
            if (!dict.TryGetValue(key, out value))
            {
                return null;
            }
            return value as string;
        }

        private static readonly HashSet<string> AllowedEnvKeys = new HashSet<string>(new[] {
            "os_family", "os_version", "architecture", "powershell_version",
            "word_version", "office_product", "office_platform", "webview_version", "word_running"
        }, StringComparer.Ordinal);

        /// <summary>
        /// Runs every rejection check first and only then writes network_consent and local_ips, so
        /// a rejected event is never changed and eventId stays null; on success eventId holds the
        /// validated event_id.
        /// </summary>
        public static bool TryValidateEvent(IDictionary<string, object> evt, bool networkAllowed, out string eventId)
        {
            eventId = null;
            if (evt == null)
            {
                return false;
            }

            // Reject unexpected fields: schema-breaking keys must not make
            // it past validation.
            foreach (string key in evt.Keys)
            {
                // Only rejects unknown names; required fields are enforced by the value checks
                // below, since a missing one reads as null.
                if (!AllowedEventKeys.Contains(key))
                {
                    return false;
                }
            }

            // Schema version must be the integer 1.
            long schemaVersion;
            // A JSON 1 passes, while 1.0 or "1" fails because TryGetInt64 takes integral boxed
            // types only.
            if (!evt.ContainsKey("schema_version") ||
                !TryGetInt64(evt["schema_version"], out schemaVersion) ||
                schemaVersion != 1)
            {
                return false;
            }

            // Source, host, policy and component must match exact constants.
            if (!String.Equals(GetString(evt, "source"), "installer", StringComparison.Ordinal) ||
                !String.Equals(GetString(evt, "host"), "windows", StringComparison.Ordinal) ||
                !String.Equals(GetString(evt, "consent_version"), PolicyVersion, StringComparison.Ordinal) ||
                !String.Equals(GetString(evt, "component"), "installer-maintenance", StringComparison.Ordinal))
            {
                return false;
            }

            // Diagnostics consent must be boolean true.
            object diagConsentObj;
            if (!evt.TryGetValue("diagnostics_consent", out diagConsentObj) ||
                !(diagConsentObj is bool) ||
                !(bool)diagConsentObj)
            {
                return false;
            }

            // UUID shape checks.
            string eventIdValue = GetString(evt, "event_id");
            string sessionId = GetString(evt, "session_id");
            string deviceId = GetString(evt, "device_id");
            // Each id must be present, a string, and shaped like a lowercase hyphenated UUID;
            // uppercase hex fails the match.
            if (eventIdValue == null || !UuidRegex.IsMatch(eventIdValue) ||
                sessionId == null || !UuidRegex.IsMatch(sessionId) ||
                deviceId == null || !UuidRegex.IsMatch(deviceId))
            {
                return false;
            }

            string fingerprint = GetString(evt, "device_fingerprint");
            string releaseVersion = GetString(evt, "release_version");
            if (fingerprint == null || !Sha256Regex.IsMatch(fingerprint) ||
                releaseVersion == null || !ReleaseVersionRegex.IsMatch(releaseVersion))
            {
                return false;
            }

            string kind = GetString(evt, "kind");
            string phase = GetString(evt, "phase");
            string errorCode = GetString(evt, "error_code");
            string channel = GetString(evt, "channel");
            // A missing or non-string error_type becomes "", so it passes the check below, which
            // allows only "" or "PowerShellError".
            string errorType = GetString(evt, "error_type") ?? "";
            string errorModule = GetString(evt, "error_module") ?? "";
            // kind, phase, error_code and channel are required and must be members of their sets;
            // error_module may be absent because "" is allowed.
            if (kind == null || !AllowedKinds.Contains(kind) ||
                phase == null || !AllowedPhases.Contains(phase) ||
                errorCode == null || !AllowedErrorCodes.Contains(errorCode) ||
                channel == null || !AllowedChannels.Contains(channel) ||
                (errorType != "" && errorType != "PowerShellError") ||
                !AllowedErrorModules.Contains(errorModule))
            {
                return false;
            }

            // duration_ms must be a number in a bounded range.
            long durationMs;
            // Upper bound is 86,400,000 ms, which is 24 hours; negative values and non-integral
            // numbers are rejected.
            if (!evt.ContainsKey("duration_ms") ||
                !TryGetInt64(evt["duration_ms"], out durationMs) ||
                durationMs < 0 || durationMs > 86400000)
            {
                return false;
            }

            // Environment dict must be present with only allowlisted key names.
            object envObj;
            if (!evt.TryGetValue("environment", out envObj))
            {
                return false;
            }
            // environment must be a JSON object; an array, string or null value fails the cast and
            // rejects the event.
            IDictionary<string, object> env = envObj as IDictionary<string, object>;
            if (env == null)
            {
                return false;
            }
            // Unknown environment keys reject the event; known keys are optional.
            foreach (string envKey in env.Keys)
            {
                if (!AllowedEnvKeys.Contains(envKey))
                {
                    return false;
                }
            }

            // Bounded dotted-version values for the environment fields that use it.
            string[] dottedFields = new string[] { "os_version", "powershell_version", "word_version", "webview_version" };
            // Only string values are matched against the dotted-version pattern, so "10.0.19045"
            // passes and "10.0 beta" rejects the event.
            foreach (string field in dottedFields)
            {
                string fieldValue = GetString(env, field);
                if (fieldValue != null && !DottedVersionRegex.IsMatch(fieldValue))
                {
                    return false;
                }
            }
            string officeProduct = GetString(env, "office_product");
            if (officeProduct != null && !OfficeProductRegex.IsMatch(officeProduct))
            {
                return false;
            }

            // Local IP validation/scrubbing. When network consent is absent,
            // forcibly drop the supplied list.
            List<object> filteredIps = new List<object>();
            object ipsObj;
            // A missing or null local_ips leaves filteredIps empty and goes on to the consent
            // handling below.
            if (evt.TryGetValue("local_ips", out ipsObj) && ipsObj != null)
            {
                IList ipList = ipsObj as IList;
                // Must be a list of at most 8 entries; a single bad entry rejects the whole event
                // rather than being dropped.
                if (ipList == null || ipList.Count > 8)
                {
                    return false;
                }
                foreach (object entry in ipList)
                {
                    string ipString = entry as string;
                    IPAddress parsedIp;
                    if (String.IsNullOrEmpty(ipString) ||
                        !IPAddress.TryParse(ipString, out parsedIp))
                    {
                        return false;
                    }
                    byte[] bytes = parsedIp.GetAddressBytes();
                    if (bytes.Length == 4)
                    {
                        bool ipv4Private =
                            bytes[0] == 10 ||
                            (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                            (bytes[0] == 192 && bytes[1] == 168);
                        if (!ipv4Private)
                        {
                            return false;
                        }
                    }
                    else if ((bytes[0] & 0xFE) != 0xFC)
                    {
                        // The IPv6 rule keeps only fc00::/7 unique-local addresses: fd12::1 has
                        // first byte 0xFD, and 0xFD & 0xFE is 0xFC, so it passes; fe80::1 gives
                        // 0xFE and is rejected.
                        return false;
                    }
                    // The original string is kept, not a reformatted IPAddress.
                    filteredIps.Add(ipString);
                }
            }

            // Addresses are validated even when network reporting is off, so a malformed list
            // still rejects the event before it is scrubbed here.
            if (!networkAllowed)
            {
                evt["network_consent"] = false;
                evt["local_ips"] = new object[0];
            }
            else
            {
                // With the network allowed, the event's own network_consent must also be boolean
                // true; otherwise addresses are cleared but network_consent is left as supplied.
                object networkConsentObj;
                bool networkConsentGranted =
                    evt.TryGetValue("network_consent", out networkConsentObj) &&
                    networkConsentObj is bool &&
                    (bool)networkConsentObj;
                if (!networkConsentGranted)
                {
                    evt["local_ips"] = new object[0];
                }
                else
                {
                    evt["local_ips"] = filteredIps.ToArray();
                }
            }

            // Reached only after every check has passed.
            eventId = eventIdValue;
            return true;
        }
    }

    // ---------------------------------------------------------------------
    // Transport implementation
    // ---------------------------------------------------------------------
    public sealed class HttpWebRequestTransport : IReportTransport
    {
        /// <summary>
        /// Posts jsonBody once, never throws for HTTP or network failures, and always returns a
        /// TransportResult; a one-shot timer aborts the request after timeoutMs so the whole
        /// exchange, including reading the response body, stays bounded.
        /// </summary>
        public TransportResult Send(string endpoint, string jsonBody, int timeoutMs)
        {
            // Negotiate TLS 1.2 explicitly so the transport does not depend
            // on the host runtime's defaults.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // The body is encoded once so ContentLength matches the exact bytes written.
            byte[] payload = Encoding.UTF8.GetBytes(jsonBody);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            // Redirects are not followed, so a 3xx reaches InterpretRawResponse and is reported as
            // an unexpected redirect instead of being posted elsewhere.
            request.AllowAutoRedirect = false;
            // Timeout bounds connecting and waiting for a response, and ReadWriteTimeout bounds
            // individual stream reads and writes; neither caps the total time, which is why the
            // watchdog exists.
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.ContentLength = payload.Length;
            request.UserAgent = "MeltaRia-Reporter/1.1";

            bool timedOut = false;
            // Fires once after timeoutMs, since its period is Timeout.Infinite; it sets timedOut
            // before aborting, so the catch blocks can report the resulting cancellation as a
            // timeout. Exceptions from Abort are swallowed because the request may already be
            // finished.
            Timer watchdog = new Timer(delegate(object state)
            {
                timedOut = true;
                try
                {
                    request.Abort();
                }
                catch
                {
                }
            }, null, timeoutMs, Timeout.Infinite);

            // InterpretResponse runs inside this try, so a failure while reading the body is
            // caught below and the watchdog still covers it.
            try
            {
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(payload, 0, payload.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return InterpretResponse(response);
                }
            }
            catch (WebException wex)
            {
                // HttpWebRequest raises WebException for non-success statuses such as 404 or 503;
                // when a response is attached, it goes through the same interpretation as a normal
                // response.
                if (wex.Response != null)
                {
                    using (HttpWebResponse response = (HttpWebResponse)wex.Response)
                    {
                        return InterpretResponse(response);
                    }
                }

                // Checked before the TLS and DNS cases so that an abort triggered by the watchdog,
                // which shows up as RequestCanceled, is classified as a timeout.
                if (timedOut || wex.Status == WebExceptionStatus.Timeout ||
                    wex.Status == WebExceptionStatus.RequestCanceled)
                {
                    return new TransportResult
                    {
                        HttpStatus = 0,
                        Category = "network_timeout",
                        Retryable = true,
                        Confirmed = false,
                        Detail = "Request timed out after " + timeoutMs + "ms"
                    };
                }
                // Certificate trust failures and secure-channel failures are both reported as
                // tls_error and stay retryable.
                if (wex.Status == WebExceptionStatus.TrustFailure ||
                    wex.Status == WebExceptionStatus.SecureChannelFailure)
                {
                    return new TransportResult
                    {
                        HttpStatus = 0,
                        Category = "tls_error",
                        Retryable = true,
                        Confirmed = false,
                        Detail = "TLS failure: " + wex.Status
                    };
                }
                if (wex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    return new TransportResult
                    {
                        HttpStatus = 0,
                        Category = "dns_error",
                        Retryable = true,
                        Confirmed = false,
                        Detail = "DNS resolution failed"
                    };
                }

                // Any other WebException status, such as a refused connection, falls here as a
                // retryable generic network error.
                return new TransportResult
                {
                    HttpStatus = 0,
                    Category = "network_error",
                    Retryable = true,
                    Confirmed = false,
                    Detail = "Transport error: " + wex.Status
                };
            }
            catch (Exception ex)
            {
                // Handles non-WebException failures raised inside the try, such as I/O errors
                // while writing or reading; timedOut still decides between timeout and generic
                // error.
                return new TransportResult
                {
                    HttpStatus = 0,
                    Category = timedOut ? "network_timeout" : "network_error",
                    Retryable = true,
                    Confirmed = false,
                    Detail = "Request failed: " + ex.GetType().Name
                };
            }
            finally
            {
                // Stops the watchdog on every path so it cannot abort a request that has already
                // been handled.
                watchdog.Dispose();
            }
        }

        /// <summary>
        /// Reads the Retry-After header and at most 16384 bytes of body before delegating; a longer
        /// body is cut off at that size, which will normally make the JSON parse fail.
        /// </summary>
        public static TransportResult InterpretResponse(HttpWebResponse response)
        {
            int status = (int)response.StatusCode;
            string retryAfterHeader = response.Headers["Retry-After"];
            string body = ReadBoundedBody(response, 16384);
            return InterpretRawResponse(status, retryAfterHeader, body);
        }

        // Pure decision logic, separated from the network so it can be
        // tested directly with synthetic status/header/body values.
        public static TransportResult InterpretRawResponse(int status, string retryAfterHeader, string body)
        {
            // Only status 200 can confirm delivery; other 2xx codes such as 201 or 204 fall
            // through to the client-rejection branch below and are reported as
            // http_client_rejected.
            if (status == 200)
            {
                // 200 + JSON accepted == true: confirmed. 200 + accepted == false
                // or a malformed body must be treated as a terminal rejection,
                // not a confirmed upload, so the confirm-before-purge path can
                // never mark local records delivered based on a bad response.
                try
                {
                    // Any exception while deserializing, including from malformed or truncated
                    // JSON, is caught below and reported as invalid_response.
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    IDictionary<string, object> dict =
                        serializer.DeserializeObject(body) as IDictionary<string, object>;
                    object acceptedObj;
                    // A top-level array or scalar gives a null dict, and a string such as "true"
                    // is not a bool, so both are treated like a missing field.
                    if (dict == null || !dict.TryGetValue("accepted", out acceptedObj) ||
                        !(acceptedObj is bool))
                    {
                        return new TransportResult
                        {
                            HttpStatus = 200,
                            Category = "invalid_response",
                            Retryable = false,
                            Confirmed = false,
                            Detail = "HTTP 200 response missing boolean 'accepted' field"
                        };
                    }
                    // The only return in the method with Confirmed set to true.
                    if ((bool)acceptedObj)
                    {
                        return new TransportResult
                        {
                            HttpStatus = 200,
                            Category = "accepted",
                            Retryable = false,
                            Confirmed = true,
                            Detail = "Batch accepted"
                        };
                    }
                    // A well-formed accepted=false is non-retryable, so it does not trigger
                    // another automatic attempt.
                    return new TransportResult
                    {
                        HttpStatus = 200,
                        Category = "reporting_paused",
                        Retryable = false,
                        Confirmed = false,
                        Detail = "Server returned accepted=false; stopping auto-retry"
                    };
                }
                catch
                {
                    // Non-retryable as well, so a server that keeps sending bad bodies is not
                    // retried in a loop.
                    return new TransportResult
                    {
                        HttpStatus = 200,
                        Category = "invalid_response",
                        Retryable = false,
                        Confirmed = false,
                        Detail = "HTTP 200 response is not valid JSON"
                    };
                }
            }
            else
            {
                // 429 is retryable, and RetryAfterSeconds carries the server's requested delay; it
                // is 0 when the header is missing or unusable.
                if (status == 429)
                {
                    int retryAfter = ParseRetryAfterSeconds(retryAfterHeader, DateTime.UtcNow);
                    return new TransportResult
                    {
                        HttpStatus = 429,
                        Category = "rate_limited",
                        Retryable = true,
                        Confirmed = false,
                        RetryAfterSeconds = retryAfter,
                        Detail = retryAfter > 0 ? "HTTP 429; Retry-After=" + retryAfter + "s" : "HTTP 429 rate limited"
                    };
                }
                // HTTP 408 request timeout is transient and retryable.
                if (status == 408)
                {
                    return new TransportResult
                    {
                        HttpStatus = 408,
                        Category = "network_timeout",
                        Retryable = true,
                        Confirmed = false,
                        Detail = "HTTP 408 request timeout"
                    };
                }
                // The whole 5xx range is treated as transient and retryable.
                if (status >= 500 && status <= 599)
                {
                    return new TransportResult
                    {
                        HttpStatus = status,
                        Category = "server_error",
                        Retryable = true,
                        Confirmed = false,
                        Detail = "Server returned HTTP " + status
                    };
                }
                // Normally reached only because auto-redirect is disabled in Send.
                if (status >= 300 && status <= 399)
                {
                    return new TransportResult
                    {
                        HttpStatus = status,
                        Category = "unexpected_redirect",
                        Retryable = false,
                        Confirmed = false,
                        Detail = "Unexpected HTTP " + status + " redirect; stopping auto-retry"
                    };
                }

                // Known 4xx codes get specific labels; any other status left over, for example 418
                // or 204, keeps the generic http_client_rejected label.
                string category = "http_client_rejected";
                switch (status)
                {
                    case 400: category = "http_bad_request"; break;
                    case 401: category = "http_unauthorized"; break;
                    case 403: category = "http_forbidden"; break;
                    case 404: category = "http_not_found"; break;
                    case 413: category = "http_payload_too_large"; break;
                    case 422: category = "http_validation_failed"; break;
                }
                // Every status that reaches this point is non-retryable.
                return new TransportResult
                {
                    HttpStatus = status,
                    Category = category,
                    Retryable = false,
                    Confirmed = false,
                    Detail = "HTTP " + status + " (" + category + "); stopping auto-retry"
                };
            }
        }

        // Parse Retry-After header values that can be either delta-seconds or
        // an HTTP-date. A missing or unparseable header returns 0.
        public static int ParseRetryAfterSeconds(string headerValue, DateTime nowUtc)
        {
            // nowUtc is a parameter rather than read inside the method, so the HTTP-date branch
            // can be computed against a fixed reference time.
            if (String.IsNullOrWhiteSpace(headerValue))
            {
                return 0;
            }

            string trimmed = headerValue.Trim();
            int seconds;
            // Delta-seconds form: "120" gives 120, and a negative value such as "-5" is clamped to
            // 0.
            if (Int32.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
            {
                return seconds < 0 ? 0 : seconds;
            }

            DateTimeOffset parsedDate;
            // Date form, assumed to be UTC when no offset is given; a value that is neither an
            // integer nor a parseable date falls through and yields 0.
            if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsedDate))
            {
                // Rounded up so the wait never falls short: a date 30.2 seconds ahead yields 31,
                // and a date already in the past yields 0.
                double delta = (parsedDate.UtcDateTime - nowUtc).TotalSeconds;
                return delta <= 0 ? 0 : (int)Math.Ceiling(delta);
            }

            return 0;
        }

        /// <summary>
        /// Reads no more than maxBytes and leaves any remaining bytes unread, so an oversized
        /// response cannot grow memory without limit.
        /// </summary>
        private static string ReadBoundedBody(HttpWebResponse response, int maxBytes)
        {
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return "";
                }
                // Reads in 4096-byte chunks; with the 16384-byte cap this means at most four full
                // reads.
                byte[] buffer = new byte[4096];
                using (MemoryStream ms = new MemoryStream())
                {
                    int total = 0;
                    int read;
                    // Each read asks for min(4096, maxBytes - total), so total never passes
                    // maxBytes; for example, with 16000 bytes already read, the next request is
                    // for 384.
                    while (total < maxBytes && (read = stream.Read(buffer, 0, Math.Min(buffer.Length, maxBytes - total))) > 0)
                    {
                        ms.Write(buffer, 0, read);
                        total += read;
                    }
                    // Decoded as UTF-8; if the cut falls inside a multi-byte character, the
                    // decoder replaces the broken tail instead of throwing.
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }
    }
}
