/*
 * Sends log records as OTLP/HTTP JSON to a configured endpoint without making callers wait or
 * handle failures. Initialize stores the endpoint, an optional Authorization value and resource
 * attributes in statics. Each LogInfo, LogWarn or LogError call then builds one payload holding a
 * single record, replaces file paths in the message, attributes and exception text, and hands it
 * to an async void poster. Nothing is sent until Initialize supplies a non-blank endpoint, and
 * after 300 counted records in the process no more are sent.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CybeBex
{
    /// <summary>
    /// Fire-and-forget OTLP/HTTP JSON logs for self-observability. Does not replace plugin.log.
    /// </summary>
    public static class OtelLogger
    {
        /// <summary>
        /// Null means logging is disabled; FireAndForget checks it before counting.
        /// </summary>
        private static string _endpoint;
        private static string _authHeader;
        /// <summary>
        /// Only calls that pass the endpoint check count, including records later dropped by a
        /// serialization or sanitizing exception.
        /// </summary>
        private const int MaxPostsPerSession = 300;
        private static int _postCount;
        /// <summary>
        /// One shared client for all posts. The five-second timeout bounds how long each background
        /// request can run.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Matches a drive letter, colon and backslash, then everything up to a tab or line break.
        /// Text after a path on the same line is replaced too, so "failed C:\a b.txt here" becomes
        /// "failed [path]".
        /// </summary>
        private static readonly Regex WindowsPath = new Regex(@"\b[A-Za-z]:\\[^\r\n\t]*", RegexOptions.Compiled);
        /// <summary>
        /// Requires a slash not preceded by a letter or digit, then one of the listed roots. It
        /// stops at a space, tab, line break or ")", so "(/Users/me/x.3dm)" becomes "([path])"
        /// while "/usr/lib" is left as is.
        /// </summary>
        private static readonly Regex UnixPath = new Regex(@"(?<![A-Za-z0-9])/(?:Users|home|private|var|tmp|opt|app|workspace|Applications|Volumes)/[^\r\n\t )]*", RegexOptions.Compiled);
        /// <summary>
        /// Case-insensitive and applied before the Unix pattern by Sanitize.
        /// </summary>
        private static readonly Regex FileUri = new Regex(@"file:///[^\r\n\t )]*", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static Dictionary<string, string> _resourceAttributes = new Dictionary<string, string>();

        public static void Initialize(
            string endpoint,
            string authHeader,
            Dictionary<string, string> resourceAttributes)
        {
            // A blank endpoint is stored as null, so re-initializing with an empty value turns
            // logging off.
            _endpoint = string.IsNullOrWhiteSpace(endpoint) ? null : endpoint;
            _authHeader = authHeader;
            // The caller's dictionary is stored by reference, so later changes to it show up in
            // subsequent payloads.
            _resourceAttributes = resourceAttributes ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Severity numbers 9, 13 and 17 are the OpenTelemetry base values for INFO, WARN and
        /// ERROR.
        /// </summary>
        public static void LogInfo(string message, Dictionary<string, string> attributes = null)
            => FireAndForget("INFO", 9, message, null, attributes);

        public static void LogWarn(string message, Dictionary<string, string> attributes = null)
            => FireAndForget("WARN", 13, message, null, attributes);

        public static void LogError(string message, Exception exception = null, Dictionary<string, string> attributes = null)
            => FireAndForget("ERROR", 17, message, exception, attributes);

        private static void FireAndForget(
            string severityText,
            int severityNumber,
            string message,
            Exception exception,
            Dictionary<string, string> attributes)
        {
            if (string.IsNullOrWhiteSpace(_endpoint))
            {
                return;
            }

            // Interlocked gives each concurrent caller a distinct count, so exactly one caller
            // sees 301 and writes the cap notice.
            var count = System.Threading.Interlocked.Increment(ref _postCount);
            if (count > MaxPostsPerSession)
            {
                if (count == MaxPostsPerSession + 1)
                {
                    CybeBexDiagnostics.WriteLine($"Raven: otel log cap ({MaxPostsPerSession}) reached; further records this session stay in plugin.log only.");
                }

                return;
            }

            try
            {
                // Regex.Replace throws on a null message or attribute value, and the outer catch
                // then drops the whole record.
                message = Sanitize(message);
                var logAttrs = new Dictionary<string, string>();
                foreach (var kv in attributes ?? new Dictionary<string, string>())
                {
                    logAttrs[kv.Key] = Sanitize(kv.Value);
                }

                if (exception != null)
                {
                    // Exception keys are written after caller attributes, so they replace any
                    // caller attribute with the same name.
                    logAttrs["exception.type"] = exception.GetType().FullName ?? exception.GetType().Name;
                    logAttrs["exception.message"] = Sanitize(exception.Message);
                    // StackTrace is null for an exception that was never thrown, so ToString is
                    // used instead.
                    logAttrs["exception.stacktrace"] = Sanitize(exception.StackTrace ?? exception.ToString());
                }

                var attrList = new List<object>();
                foreach (var kv in logAttrs)
                {
                    attrList.Add(new { key = kv.Key, value = new { stringValue = kv.Value } });
                }

                var resourceAttrs = new List<object>();
                foreach (var kv in _resourceAttributes)
                {
                    resourceAttrs.Add(new { key = kv.Key, value = new { stringValue = kv.Value } });
                }

                // Milliseconds times one million gives nanoseconds at millisecond precision. For
                // example, 5 ms becomes "5000000". It is sent as a string because OTLP JSON
                // encodes 64-bit integers that way.
                var timeUnixNano = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000000L).ToString();

                // The anonymous type's property names serialize unchanged, so this nesting is
                // exactly the OTLP JSON shape of one resource, one scope and one record.
                var payload = new
                {
                    resourceLogs = new[]
                    {
                        new
                        {
                            resource = new
                            {
                                attributes = resourceAttrs.ToArray()
                            },
                            scopeLogs = new[]
                            {
                                new
                                {
                                    logRecords = new[]
                                    {
                                    new
                                    {
                                        timeUnixNano = timeUnixNano,
                                        severityText = severityText,
                                        severityNumber = severityNumber,
                                        body = new { stringValue = message },
                                        attributes = attrList.ToArray()
                                    }
                                }
                                }
                            }
                        }
                    }
                };

                // Post is not awaited, so FireAndForget returns before the request is sent.
                Post(payload);
            }
            catch
            {
                // never throw
            }
        }

        private static string Sanitize(string value)
        {
            var result = FileUri.Replace(value, "[path]");
            result = WindowsPath.Replace(result, "[path]");
            result = UnixPath.Replace(result, "[path]");
            return result;
        }

        /// <summary>
        /// Declared async void so callers cannot await it. The catch below is the only place its
        /// exceptions are handled.
        /// </summary>
        private static async void Post(object payload)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, _endpoint))
                {
                    request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                    if (!string.IsNullOrWhiteSpace(_authHeader))
                    {
                        // TryAddWithoutValidation passes the configured value through as-is,
                        // without the typed header parsing.
                        request.Headers.TryAddWithoutValidation("Authorization", _authHeader);
                    }

                    // The response status is not checked; error responses are ignored just like
                    // network failures and timeouts.
                    await Client.SendAsync(request).ConfigureAwait(false);
                }
            }
            catch
            {
            }
        }
    }
}
