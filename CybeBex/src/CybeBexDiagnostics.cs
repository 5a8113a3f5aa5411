/*
 * Records diagnostics to a local log file that rotates at a size limit, and, depending on the
 * method, echoes them to the Rhino command line and sends them as telemetry through OtelLogger.
 * InitializeTelemetry builds the telemetry resource attributes once, under a lock. Startup
 * attempts get an ID per generation, and ReportStartupStage tags each stage event with that ID and
 * a per-process startup ID. WriteLine writes to the file, and to the command line only in dev
 * mode. The Report overloads write to the file and the command line and also emit telemetry. File
 * writes, command-line echoes and telemetry emission all swallow their own exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Rhino;

namespace CybeBex
{
    public static class CybeBexDiagnostics
    {
        /// <summary>
        /// Serializes the whole write, including the size check and rotation, so two threads cannot
        /// both try to move the log file at once.
        /// </summary>
        static readonly object LogLock = new object();
        /// <summary>
        /// Guards both the telemetry-initialized flag and the StartupAttempts dictionary.
        /// </summary>
        static readonly object TelemetryLock = new object();
        /// <summary>
        /// Maps a generation number to its most recent attempt ID; beginning another attempt for
        /// the same generation replaces the earlier ID.
        /// </summary>
        static readonly Dictionary<int, string> StartupAttempts = new Dictionary<int, string>();
        /// <summary>
        /// Created once per process. It goes into the telemetry resource and into every startup
        /// stage event, so all attempts in one process share it.
        /// </summary>
        static readonly string StartupId = Guid.NewGuid().ToString();
        static string _logPath;
        /// <summary>
        /// Set only after OtelLogger.Initialize returns without throwing, so a failed
        /// initialization can be retried by a later call.
        /// </summary>
        static bool _telemetryInitialized;

        public static void InitializeTelemetry()
        {
            lock (TelemetryLock)
            {
                if (_telemetryInitialized)
                    return;
                try
                {
                    string deployment = CybeBexServer.ResolveDeployment();
                    string token = CybeBexServer.ResolveOtelIngestToken();
                    var resource = new Dictionary<string, string>
                    {
                        ["service.name"] = "alvator-plugin",
                        ["service.version"] = CybeBexServer.Version,
                        ["service.deployment"] = deployment,
                        ["deployment.environment.name"] = deployment.ToLowerInvariant(),
                        ["raven.machine_id"] = MachineIdService.GetMachineId(),
                        ["raven.install_id"] = CybeBexServer.ResolveInstallId(),
                        ["raven.startup_id"] = StartupId,
                        ["raven.rhino_version"] = RhinoApp.Version.ToString(),
                        ["raven.dotnet_runtime"] = RuntimeInformation.FrameworkDescription,
                        ["os.description"] = RuntimeInformation.OSDescription,
                        ["host.arch"] = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()
                    };
                    // The collector URI gets "/v1/logs" appended. A blank token passes null
                    // instead of an authorization value; otherwise the value is "Bearer " plus the
                    // token.
                    OtelLogger.Initialize(
                        CybeBexServer.ResolveOtelCollectorUri() + "/v1/logs",
                        string.IsNullOrWhiteSpace(token) ? null : "Bearer " + token,
                        resource);
                    _telemetryInitialized = true;
                }
                catch (Exception ex)
                {
                    // Goes through WriteLine, so the failure reaches the log file, and the command
                    // line only in dev mode; it is never sent as telemetry.
                    WriteLine("Raven: telemetry initialization failed: " + ex.Message);
                }
            }
        }

        public static string BeginStartupAttempt(int generation)
        {
            // Every call creates a fresh GUID, even when the generation already has one.
            lock (TelemetryLock)
            {
                string attemptId = Guid.NewGuid().ToString();
                StartupAttempts[generation] = attemptId;
                return attemptId;
            }
        }

        public static string GetStartupAttemptId(int generation)
        {
            lock (TelemetryLock)
            {
                // Returns null when no attempt has been started for that generation.
                return StartupAttempts.TryGetValue(generation, out var id) ? id : null;
            }
        }

        public static void ReportStartupStage(
            string stage,
            string outcome,
            RavenLogLevel level = RavenLogLevel.Info,
            Exception exception = null,
            string attemptId = null,
            Dictionary<string, string> attributes = null)
        {
            // Copies the caller's dictionary so it is left unchanged. The keys set below overwrite
            // any caller keys with the same names.
            var mergedAttributes = attributes == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(attributes);
            mergedAttributes["raven.startup_id"] = StartupId;
            mergedAttributes["stage"] = stage;
            mergedAttributes["outcome"] = outcome;
            if (!string.IsNullOrWhiteSpace(attemptId))
                mergedAttributes["raven.startup_attempt_id"] = attemptId;

            // The file line carries only the stage, the outcome and the exception; the attributes
            // go only to telemetry. For example, stage "load" and outcome "ok" give "startup_stage
            // stage=load outcome=ok".
            string line = "startup_stage stage=" + stage + " outcome=" + outcome;
            if (exception != null)
                line += $" | {exception}";
            WriteFile(line);
            // The telemetry body is always "startup_stage", and the null message means no
            // "message" attribute is added.
            Emit("startup_stage", null, level, exception, mergedAttributes);
        }

        public static bool DevMode
        {
            get
            {
                // Read on every access rather than cached. Only "1", "true", "yes" or "on" (any
                // case) count as enabled; unset or any other value is false.
                string value = Environment.GetEnvironmentVariable("devmode");
                return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string LogPath
        {
            get
            {
                // The path is computed on the first read and reused afterwards.
                if (_logPath != null) return _logPath;

                string root;
                if (FrameworkCompatibility.IsMacOS)
                {
                    // macOS: ~/Library/Application Support/Raven/logs/plugin.log
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    root = Path.Combine(home, "Library", "Application Support", "Raven");
                }
                else
                {
                    // Windows: %LOCALAPPDATA%\Raven\logs\plugin.log
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    root = Path.Combine(localAppData, "Raven");
                }

                // Both platform branches end in the same logs/plugin.log layout under their root.
                _logPath = Path.Combine(root, "logs", "plugin.log");
                return _logPath;
            }
        }

        /// <summary>
        /// Writes to the file always, to the command line only in dev mode, and never to telemetry.
        /// </summary>
        public static void WriteLine(string message)
        {
            WriteFile(message);
            if (!DevMode)
                return;
            try { RhinoApp.WriteLine(message); } catch { }
        }

        public static void Report(string message)
        {
            Report(message, RavenLogLevel.Info);
        }

        public static void Report(string message, RavenLogLevel level)
        {
            // Unlike WriteLine, this always echoes to the command line and sends telemetry, with
            // the message itself as the telemetry body.
            WriteFile(message);
            try { RhinoApp.WriteLine(message); } catch { }
            Emit(message, null, level, null);
        }

        public static void Report(
            string eventName,
            string message,
            RavenLogLevel level,
            Exception exception = null,
            Dictionary<string, string> attributes = null)
        {
            // For example, eventName "plugin_launch_failed", message "boom" and attributes {a=1}
            // give "plugin_launch_failed: boom a=1". An exception is appended after " | " using
            // its ToString, which includes the stack trace.
            string text = string.IsNullOrEmpty(message) ? eventName : eventName + ": " + message;
            if (attributes != null)
            {
                foreach (var kvp in attributes)
                    text += " " + kvp.Key + "=" + kvp.Value;
            }
            if (exception != null)
                text += $" | {exception}";

            WriteFile(text);
            try { RhinoApp.WriteLine(text); } catch { }
            // Telemetry receives the event name as its body, and the message as a separate
            // attribute instead of the combined text.
            Emit(eventName, message, level, exception, attributes);
        }

        static void Emit(string body, string message, RavenLogLevel level, Exception exception, Dictionary<string, string> attributes = null)
        {
            try
            {
                // Copies the attributes so that adding "message" never changes the caller's
                // dictionary.
                var attrs = attributes == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(attributes);
                if (!string.IsNullOrEmpty(message))
                    attrs["message"] = message;

                switch (level)
                {
                    case RavenLogLevel.Warn: OtelLogger.LogWarn(body, attrs); break;
                    // Only the Error level passes the exception on; Warn and Info drop it, and any
                    // other level falls to Info.
                    case RavenLogLevel.Error: OtelLogger.LogError(body, exception, attrs); break;
                    default: OtelLogger.LogInfo(body, attrs); break;
                }
            }
            catch { }
        }

        static void WriteFile(string message)
        {
            try
            {
                lock (LogLock)
                {
                    string directory = Path.GetDirectoryName(LogPath);
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);
                    var info = new FileInfo(LogPath);
                    // Rotates once the file passes 5 × 1024 × 1024 = 5,242,880 bytes. The previous
                    // ".old" copy is deleted and the current log is moved into its place, so at
                    // most one backup is kept, and the append below starts a new file.
                    if (info.Exists && info.Length > 5 * 1024 * 1024)
                    {
                        string oldPath = LogPath + ".old";
                        File.Delete(oldPath);
                        File.Move(LogPath, oldPath);
                    }
                    // Timestamps use local time with milliseconds. If any step here fails, the
                    // message is silently lost.
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
