using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace CybeBex
{
    // Owns the node server process lifecycle and the per-document URL registry.
    public static class CybeBexServer
    {
        /// <summary>
        /// The single account alias used in every account-scoped path: the account data folder, the
        /// workspace subfolder, the chats root, the preferences folder, the file index and the
        /// users.json registry.
        /// </summary>
        const string DefaultAccountAlias = "user1";
            /// <summary>
            /// Folder names CreateSavedFolderName never gives to a document, compared ignoring
            /// case. For example, a file named skills.3dm gets the folder skills-2 instead of
            /// skills.
            /// </summary>
            static readonly HashSet<string> ReservedAccountFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "skills" };
        /// <summary>
        /// Guards Process, ProcessGeneration, _controlToken and every write of _url, so a reader
        /// that takes the lock sees a URL and token that belong to the same child.
        /// </summary>
        static readonly object ProcessLock = new object();
        /// <summary>
        /// Guards UnnamedFolders, SerialFolderLinks and the load-modify-write of the
        /// rhino-files.json index, so two documents resolving at once cannot overwrite each other's
        /// record.
        /// </summary>
        static readonly object WorkspaceLock = new object();
        /// <summary>
        /// Workspace override that applies only to the current async flow. UseNativeChatWorkspace
        /// sets it and NativeWorkspaceScope.Dispose restores it; the public
        /// ResolveDocumentWorkspace returns it ahead of the document's own folder.
        /// </summary>
        static readonly AsyncLocal<string> NativeChatWorkspace = new AsyncLocal<string>();
        /// <summary>
        /// Maps a document's runtime serial, as a string, to the random untitled- folder of an
        /// unsaved document. The entry is removed when the document is first saved or when it
        /// closes.
        /// </summary>
        static readonly Dictionary<string, string> UnnamedFolders = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a runtime serial to the folder last resolved for that document, saved or not. The
        /// first save of a new path reads this map, so the document keeps its folder.
        /// </summary>
        static readonly Dictionary<string, string> SerialFolderLinks = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The one registered child. It is null before Start, after the child exits and after
        /// Shutdown.
        /// </summary>
        static RavenAgentProcess Process;
        /// <summary>
        /// The generation given to Start for the current child. It is reset to 0 on exit or
        /// shutdown, and tags diagnostics and coordinator calls.
        /// </summary>
        static int ProcessGeneration;
        /// <summary>
        /// Stays null until the child prints a valid ready line. Written under ProcessLock but read
        /// lock-free through Volatile in Url.
        /// </summary>
        static string _url;
        /// <summary>
        /// Bearer token for the server's internal endpoints, and the key handed to ParseRequest for
        /// native requests. It is set just before spawn and cleared on exit or shutdown.
        /// </summary>
        static string _controlToken;
        /// <summary>
        /// Stops a second call to RegisterDocumentEvents from attaching the Rhino handlers twice.
        /// </summary>
        static bool DocumentEventsRegistered;
        const string ReadyPrefix = "RAVEN_READY ";
        /// <summary>
        /// Stdout prefix of a native request. The rest of the line is parsed by
        /// RavenNativeProtocol.ParseRequest together with the control token.
        /// </summary>
        const string NativeRequestPrefix = "RAVEN_NATIVE_REQUEST ";
        /// <summary>
        /// Prefix of replies written to the child's stdin. The rest of the line is base64 of the
        /// UTF-8 JSON envelope.
        /// </summary>
        const string NativeResultPrefix = "RAVEN_NATIVE_RESULT ";
        /// <summary>
        /// Shared settings for the index, install and registry files and for native replies:
        /// camelCase names, indented output, case-insensitive reads, and null properties left out
        /// when writing.
        /// </summary>
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Lock-free read of the published base URL. It is null before the child is ready and after
        /// it exits.
        /// </summary>
        public static string Url => Volatile.Read(ref _url);

        /// <summary>
        /// Runs in order: prepare storage, resolve runtime files, spawn the child, then wire its
        /// output and exit handlers. Each stage reports under one startup attempt id, and a failure
        /// in any of the first three is reported and rethrown. Throws InvalidOperationException if
        /// an earlier child is still alive.
        /// </summary>
        public static void Start(RhinoDoc document, int generation)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // Reuses the attempt already opened for this generation so every stage report joins
            // it, and opens a new attempt only if none exists.
            var attemptId = CybeBexDiagnostics.GetStartupAttemptId(generation) ??
                CybeBexDiagnostics.BeginStartupAttempt(generation);
            string dataRoot, dataDir, workspace;
            string installId;
            // Storage stage. These calls create the data root, the account and auth folders and
            // the document workspace as needed, and seed install.json and users.json only when
            // they are missing.
            try {
                dataRoot = ResolveDataRoot();
                dataDir = ResolveDataDir(dataRoot);
                workspace = ResolveDocumentWorkspace(dataRoot, document);
                installId = MachineIdService.GetInstallId(dataRoot);
                WriteInstallMetadata(dataRoot, installId);
                EnsureDefaultAccountRegistry(dataRoot);
                CybeBexDiagnostics.ReportStartupStage(
                    "storage_prepare", "succeeded", RavenLogLevel.Info, null, attemptId,
                    new Dictionary<string, string> { ["raven.runtime_generation"] = generation.ToString() });
            }
            catch (Exception ex) {
                CybeBexDiagnostics.ReportStartupStage(
                    "storage_prepare", "failed", RavenLogLevel.Error, ex, attemptId,
                    new Dictionary<string, string> { ["raven.runtime_generation"] = generation.ToString() });
                // Rethrown without spawning, so the caller sees the storage failure.
                throw;
            }

            string agentRoot, webRoot, resourcesDir, nodePath;
            // Each root is looked up in the same order: environment override first, then the
            // installed runtime under the data root, then a fallback.
            try {
                agentRoot = ResolveAgentRoot();
                // Needs agentRoot because the fallback web UI is the web folder next to it.
                webRoot = ResolveWebRoot(agentRoot);
                resourcesDir = ResolveRuntimeResourcesDir(dataRoot, agentRoot);
                // Make sure the bundled node (and any other files under dist/bin) are
                // executable. Distributed packages (Rhino package manager zip, macOS
                // .rhi, hand-installed copies) can lose the +x bit through
                // unzip / cp / mv and would otherwise surface as a confusing
                // "Permission denied" when we Process.Start the node path.
                EnsureExecutableBitsOnAgentRuntime(agentRoot);
                // Resolved after the execute bits are restored, because on macOS ResolveNodePath
                // only accepts files that already carry an execute bit.
                nodePath = ResolveNodePath(agentRoot);
                CybeBexDiagnostics.ReportStartupStage(
                    "runtime_resolve", "succeeded", RavenLogLevel.Info, null, attemptId,
                    new Dictionary<string, string> { ["raven.runtime_generation"] = generation.ToString() });
            }
            catch (Exception ex) {
                CybeBexDiagnostics.ReportStartupStage(
                    "runtime_resolve", "failed", RavenLogLevel.Error, ex, attemptId,
                    new Dictionary<string, string> { ["raven.runtime_generation"] = generation.ToString() });
                // Runtime failures also produce a user-facing report and the log path, on top of
                // the stage report.
                CybeBexDiagnostics.Report("agent_startup_failed",
                    "startup failed while locating runtime files: " + ex.Message, RavenLogLevel.Error, ex);
                CybeBexDiagnostics.Report("Raven: log file: " + CybeBexDiagnostics.LogPath);
                throw;
            }

            // Announce startup through the same bounded diagnostics used after
            // failures. Do not enumerate arbitrary environment variables here:
            // they can contain credentials or unrelated machine metadata.
            CybeBexDiagnostics.Report("Raven is starting.");
            CybeBexDiagnostics.WriteLine($"Raven v{Version}: starting agent (node={nodePath})");
            CybeBexDiagnostics.WriteLine("Raven: agentRoot=" + agentRoot);
            CybeBexDiagnostics.WriteLine("Raven: webRoot=" + webRoot);
            CybeBexDiagnostics.WriteLine("Raven: resources=" + resourcesDir);
            CybeBexDiagnostics.WriteLine("Raven: workspace=" + workspace);

            // First-run notice: if the bundled node is missing and we have no cache,
            // the launcher will fetch it (~30 MB). The server's HTTP listener isn't
            // up until that finishes, so the panel browser sits at about:blank — a
            // blank window could look like a hang. State the wait before launching
            // node so the Rhino command line tells the user what's happening.
            if (NodeRuntimeNeedsDownload(nodePath))
                CybeBexDiagnostics.Report("node_runtime_download",
                    "first run — downloading the Node.js runtime (~30 MB). The panel loads once it finishes.", RavenLogLevel.Info);

            // Stdin is redirected so the child owns a pipe (RAVEN_OWNED_STDIN). Native replies are
            // written to this pipe, and Shutdown closes it to ask the child to exit.
            var psi = new ProcessStartInfo {
                FileName = nodePath,
                // --use-system-ca tells Node to also load the OS trust store on top
                // of its bundled Mozilla CAs. Without this, Node treats any leaf
                // injected by SSL-inspection middlebox (and any self-signed cert
                // chained to an org root CA — corporate gov intranet servers, etc.)
                // as untrusted, and every fetch raises CERT_UNTRUSTED.
                Arguments = "--use-system-ca src/server/index.mjs",
                WorkingDirectory = agentRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            // Entries written here reach only the child. The dictionary starts as a copy of
            // Rhino's own environment.
            var env = psi.Environment;

            // When a proxy is configured in the environment (uppercase or lowercase),
            // tell Node to use it (--use-env-proxy) and keep loopback traffic off
            // the proxy via NO_PROXY.
            string proxyEnv = Environment.GetEnvironmentVariable("HTTPS_PROXY")
                           ?? Environment.GetEnvironmentVariable("https_proxy")
                           ?? Environment.GetEnvironmentVariable("HTTP_PROXY")
                           ?? Environment.GetEnvironmentVariable("http_proxy");
            // Arguments are replaced as a whole, so the system-CA flag is repeated alongside the
            // proxy flag.
            if (!string.IsNullOrWhiteSpace(proxyEnv)) {
                psi.Arguments = "--use-system-ca --use-env-proxy src/server/index.mjs";
                string existingNoProxy =
                    Environment.GetEnvironmentVariable("no_proxy") ??
                    Environment.GetEnvironmentVariable("NO_PROXY") ?? "";
                string mergedNoProxy = existingNoProxy + ",localhost,127.0.0.1,::1";
                env["NO_PROXY"] = mergedNoProxy;
                env["no_proxy"] = mergedNoProxy;
            }

            // Locate the Rhino editor binary (rhinocode).
            var rhinoCodePath = ResolveRhinoCodePath();
            // Set only when found, so on Linux or without rhinocode the child sees no such
            // variable.
            if (rhinoCodePath != null) {
                env["RAVEN_RHINOCODE_PATH"] = rhinoCodePath;
                CybeBexDiagnostics.WriteLine("Raven: rhinocode=" + rhinoCodePath);
            }
            var fixedPort = ResolveFixedPort();
            // A value of 0 lets the child choose its own port. The actual port arrives later in
            // the ready line.
            env["RAVEN_PORT"] = fixedPort.ToString();
            env["RAVEN_AGENT_ROOT"] = agentRoot;
            env["RAVEN_WEB_ROOT"] = webRoot;
            env["RAVEN_DATA_ROOT"] = dataRoot;
            env["RAVEN_WORKSPACE"] = workspace;
            env["RAVEN_DATA_DIR"] = dataDir;
            env["RAVEN_RUNTIME_RESOURCES_DIR"] = resourcesDir;
            env["RAVEN_BUNDLED_SKILLS_DIR"] = Path.Combine(resourcesDir, "skills");
            env["RAVEN_PARENT_PID"] = FrameworkCompatibility.CurrentProcessId.ToString();
            // Both variables carry Rhino's pid, the process that owns the child.
            env["RAVEN_RHINO_PID"] = FrameworkCompatibility.CurrentProcessId.ToString();
            env["RAVEN_RHINO_DOCUMENT_SERIAL"] = document.RuntimeSerialNumber.ToString();
            // Per-launch random tokens for the bootstrap request and the control channel.
            var bootstrapToken  = Convert.ToBase64String(FrameworkCompatibility.random_bytes(32));
            // Each token is 32 random bytes, which base64 turns into 44 characters. The control
            // token is also stored in _controlToken under the lock below, which ties it to this
            // child.
            var controlToken = Convert.ToBase64String(FrameworkCompatibility.random_bytes(32));
            env["RAVEN_RAVENCODE_TOKEN"] = bootstrapToken;
            env["RAVEN_CONTROL_TOKEN"] = controlToken;
            env["RAVEN_OWNED_STDIN"] = "1";

            // Environment / deployment detection.
            env["NODE_ENV"] = "production";
            // These settings come from Rhino's environment, with defaults when unset.
            env["DEPLOYMENT"] = ResolveDeployment();
            env["OTEL_COLLECTOR_URI"] = ResolveOtelCollectorUri();
            env["RAVEN_MACHINE_ID"] = MachineIdService.GetMachineId();
            env["RAVEN_INSTALL_ID"] = installId;
            env["RAVEN_VERSION"] = Version;
            // Host, runtime and document location info
            var docsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Reports where Documents and the open file live, as volume classes rather than raw
            // paths.
            env["RAVEN_RHINO_VERSION"] = RhinoApp.Version.ToString();
            env["RAVEN_DOTNET_RUNTIME"] = RuntimeInformation.FrameworkDescription;
            env["RAVEN_DOCUMENTS_LOCATION"] = RavenWorkspaceLocator.GetVolumeClass(docsPath);
            // An unsaved document has no path, so it reports unsaved instead of a volume class.
            env["RAVEN_DOCUMENT_LOCATION"] = string.IsNullOrWhiteSpace(document.Path) ? "unsaved" : RavenWorkspaceLocator.GetVolumeClass(document.Path);
            // Is true when the Documents path is empty or RavenWorkspaceLocator.GetPortability
            // rejects it.
            env["RAVEN_WORKSPACE_FALLBACK"] = string.IsNullOrWhiteSpace(docsPath) || !RavenWorkspaceLocator.GetPortability(docsPath) ? "true" : "false";
            // PostHog key/host are handed to the agent through its environment.
            var posthogKey = ResolvePostHogKey();
            // The key is passed only when configured. The host always gets a value, either the
            // configured one or the default.
            if (!string.IsNullOrWhiteSpace(posthogKey)) {
                env["RAVEN_POSTHOG_KEY"] = posthogKey;
            }
            env["RAVEN_POSTHOG_HOST"] = ResolvePostHogHost();

            CybeBexDiagnostics.ReportStartupStage(
                "process_spawn", "started", RavenLogLevel.Info, null, attemptId,
                new Dictionary<string, string> { ["raven.runtime_generation"] = generation.ToString() });
            RavenAgentProcess started;
            try {
                // Under the lock: refuse if the registered child is alive, dispose an exited one,
                // then publish the new token, clear the URL and record the generation before
                // spawning. This ordering means a ready line can never pair the new URL with an
                // old token.
                lock (ProcessLock) {
                    if (Process != null) {
                        bool running = false;
                        // If HasExited throws, the old child is treated as not running and is
                        // replaced.
                        try { running = !Process.HasExited; } catch { }
                        if (running) {
                            throw new InvalidOperationException(
                                $"Raven runtime generation {ProcessGeneration} is already running as pid {Process.Id}.");
                        }
                        try { Process.Dispose(); } catch { }
                        Process = null;
                    }
                    _controlToken = controlToken;
                    Volatile.Write(ref _url, null);
                    ProcessGeneration = generation;
                    // If Start throws, Process stays null. The catch below relies on that to roll
                    // back only this attempt's state.
                    started = RavenAgentProcess.Start(psi);
                    Process = started;
                }
            }
            catch (Exception ex) {
                // Rolls back only if no newer Start has taken over, so a later generation or an
                // already registered child is left untouched.
                lock (ProcessLock) {
                    if (ProcessGeneration == generation && Process == null) {
                        ProcessGeneration = 0;
                        _controlToken = null;
                        Volatile.Write(ref _url, null);
                    }
                }
                CybeBexDiagnostics.ReportStartupStage(
                    "process_spawn", "failed", RavenLogLevel.Error, ex, attemptId,
                    new Dictionary<string, string> { ["raven.runtime_generation"] = generation.ToString() });
                CybeBexDiagnostics.Report("agent_start_failed",
                    "failed to start the agent process (" + nodePath + "): " + ex.Message, RavenLogLevel.Error, ex);
                CybeBexDiagnostics.Report("Raven: log file: " + CybeBexDiagnostics.LogPath);
                throw;
            }
            CybeBexDiagnostics.WriteLine(
                $"Raven: runtime generation {generation} process started (pid {started.Id})");
            CybeBexDiagnostics.ReportStartupStage(
                "process_spawn", "succeeded", RavenLogLevel.Info, null, attemptId,
                new Dictionary<string, string> {
                    ["raven.runtime_generation"] = generation.ToString(),
                    ["process_id"] = started.Id.ToString()
                });

            // Each callback passes the started instance, so a line from a child that has since
            // been replaced fails the identity checks in the handlers.
            started.BeginRead(
                line => HandleAgentLine(started, line, isError: false),
                line => HandleAgentLine(started, line, isError: true));
            // The exit handler is attached only after the child is registered, so
            // HandleAgentExit's identity check matches it.
            started.Exited += (sender, e) => HandleAgentExit(started);
            started.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Sorts one output line. A native request on stdout is dispatched, a valid ready line on
        /// stdout publishes the URL and informs the coordinator, and everything else, including
        /// every stderr line, is logged with a Raven: prefix.
        /// </summary>
        static void HandleAgentLine(RavenAgentProcess process, string line, bool isError)
        {
            if (string.IsNullOrEmpty(line)) return;
            // Only stdout carries protocol lines. A stderr line with the same prefix is just
            // logged.
            if (!isError && line.StartsWith(NativeRequestPrefix, StringComparison.Ordinal)) {
                HandleNativeRequestAsync(process, line.Substring(NativeRequestPrefix.Length));
                return;
            }
            int readyPort;
            // A non-numeric port or one outside 1–65535 falls through to the log branch. For
            // example, RAVEN_READY 0 and RAVEN_READY abc are only logged.
            if (!isError
                && line.StartsWith(ReadyPrefix, StringComparison.Ordinal)
                && int.TryParse(line.Substring(ReadyPrefix.Length), out readyPort)
                && readyPort > 0
                && readyPort <= 65535) {
                int generation;
                string attemptId;
                var readyDetails = new Dictionary<string, string>();
                lock (ProcessLock) {
                    // Rhino 9 can create provisional plugin instances for the same
                    // shared .rhp without calling OnShutdown consistently. Never let
                    // a discarded child process overwrite the registered instance.
                    if (!ReferenceEquals(Process, process)) return;
                    // The URL is published before the coordinator is asked, and withdrawn below if
                    // the coordinator declines.
                    Volatile.Write(ref _url, "http://127.0.0.1:" + readyPort);
                    generation = ProcessGeneration;
                }
                // The coordinator and diagnostics calls run after ProcessLock is released.
                attemptId = CybeBexDiagnostics.GetStartupAttemptId(generation);
                var lifecycleAccepted = RavenRhinoRuntimeCoordinator.RuntimeProcessStarted(
                    generation, process.Id);
                // On rejection, the URL is cleared only if this child is still registered, so a
                // newer child's URL is never wiped.
                if (!lifecycleAccepted) {
                    lock (ProcessLock) {
                        if (ReferenceEquals(Process, process)) {
                            Volatile.Write(ref _url, null);
                        }
                    }
                    CybeBexDiagnostics.ReportStartupStage(
                        "runtime_start", "failed", RavenLogLevel.Warn, null, attemptId,
                        new Dictionary<string, string> {
                            ["raven.runtime_generation"] = generation.ToString(),
                            ["error_code"] = "lifecycle_rejected_ready"
                        });
                    return;
                }
                // The success path reports node_ready and runtime_start with the same generation
                // and pid details.
                CybeBexDiagnostics.Report("Raven is ready.");
                readyDetails["raven.runtime_generation"] = generation.ToString();
                readyDetails["process_id"] = process.Id.ToString();
                CybeBexDiagnostics.ReportStartupStage(
                    "node_ready", "succeeded", RavenLogLevel.Info, null, attemptId, readyDetails);
                CybeBexDiagnostics.ReportStartupStage(
                    "runtime_start", "succeeded", RavenLogLevel.Info, null, attemptId, readyDetails);
                CybeBexDiagnostics.WriteLine(
                    $"Raven: runtime generation {generation} is ready on port {readyPort}.");
            } else {
                CybeBexDiagnostics.WriteLine("Raven: " + line);
            }
        }

        /// <summary>
        /// Runs on the thread pool so output reading keeps flowing. The result, or a failure with
        /// code 403 for authorization errors and 1 for any other exception, returns on stdin as one
        /// prefixed base64 line that carries the request id.
        /// </summary>
        static void HandleNativeRequestAsync(RavenAgentProcess process, string encoded)
        {
            _ = Task.Run(() => {
                RavenNativeResult result;
                RavenNativeRequest request = null;
                try {
                    string token;
                    lock (ProcessLock) {
                        // A request from a replaced child is dropped with no reply at all.
                        if (!ReferenceEquals(Process, process)) return;
                        // A token that has already been cleared is passed as an empty string
                        // rather than null.
                        token = _controlToken ?? "";
                    }
                    request = RavenNativeProtocol.ParseRequest(encoded, token);
                    // Checked before execution. A chat directory outside the account's chats
                    // folder throws UnauthorizedAccessException, which becomes the 403 result.
                    AuthorizeNativeChatWorkspace(request.ChatCwd);
                    result = RavenNativeExecutionBridge.Execute(request);
                }
                catch (UnauthorizedAccessException ex) {
                    result = RavenNativeResult.Failure(ex.Message, 403);
                }
                catch (Exception ex) {
                    result = RavenNativeResult.Failure(ex.Message, 1);
                }

                try {
                    // request is null when parsing failed. JsonOptions then omit requestId from
                    // the envelope entirely.
                    var envelope = new { requestId = request?.RequestId, result };
                    // Base64 keeps the indented, multi-line JSON on a single stdin line.
                    var encodedResult = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        JsonSerializer.Serialize(envelope, JsonOptions)));
                    // Writes are serialized under ProcessLock so concurrent replies cannot
                    // interleave. A reply is skipped if the child was replaced or has exited.
                    lock (ProcessLock) {
                        if (!ReferenceEquals(Process, process) || process.HasExited) return;
                        process.StandardInput.WriteLine(NativeResultPrefix + encodedResult);
                        process.StandardInput.Flush();
                    }
                }
                catch (Exception ex) {
                    // A reply that fails to send is only logged, and the child receives nothing
                    // for that request.
                    CybeBexDiagnostics.WriteLine("Raven: native response failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Acts only if the exiting child is still registered, so a late exit from a replaced child
        /// changes nothing. If no URL had been published, the exit counts as a failed startup and
        /// node_ready and runtime_start are reported as failed. The coordinator then receives the
        /// generation, pid, exit code and stderr tail.
        /// </summary>
        static void HandleAgentExit(RavenAgentProcess process)
        {
            // An unexpected child exit clears the registered instance and is
            // handed to the runtime coordinator; it must never freeze Rhino's UI thread.
            int generation;
            int processId;
            // Stays null when ExitCode cannot be read, and is then reported as unknown.
            int? exitCode = null;
            bool hadUrl;
            lock (ProcessLock) {
                if (!ReferenceEquals(Process, process)) return;
                generation = ProcessGeneration;
                processId = process.Id;
                // Captured before the URL is cleared, to tell a crash after ready apart from a
                // startup that never became ready.
                hadUrl = !string.IsNullOrWhiteSpace(_url);
                try { exitCode = process.ExitCode; } catch { }
                Process = null;
                ProcessGeneration = 0;
                _controlToken = null;
                Volatile.Write(ref _url, null);
            }
            // The stderr snapshot is taken before Dispose releases the process.
            var tail = process.StderrDiagnosticSnapshot(500);
            try { process.Dispose(); } catch { }
            if (!hadUrl) {
                var attemptId = CybeBexDiagnostics.GetStartupAttemptId(generation);
                var details = new Dictionary<string, string> {
                    ["raven.runtime_generation"] = generation.ToString(),
                    ["process_id"] = processId.ToString(),
                    ["exit_code"] = exitCode?.ToString() ?? "unknown"
                };
                CybeBexDiagnostics.ReportStartupStage(
                    "node_ready", "failed", RavenLogLevel.Error, null, attemptId, details);
                CybeBexDiagnostics.ReportStartupStage(
                    "runtime_start", "failed", RavenLogLevel.Error, null, attemptId, details);
            }
            RavenRhinoRuntimeCoordinator.RuntimeProcessExited(
                generation, processId, exitCode, tail);
        }

        /// <summary>
        /// Probes the server over HTTP. It returns false when the server is not started or not
        /// ready, on a timeout, or on an unexpected reply.
        /// </summary>
        public static bool IsResponding()
        {
            return IsServerResponding();
        }

        /// <summary>
        /// Checks only that the child is alive, not that it is ready. A child that has not yet
        /// printed its ready line still counts as running.
        /// </summary>
        public static bool IsRunning()
        {
            lock (ProcessLock) {
                if (Process == null) return false;
                try { return !Process.HasExited; }
                catch { return false; }
            }
        }

        public static string UrlForDocument(uint documentSerial)
        {
            var baseUrl = Url;
            if (string.IsNullOrWhiteSpace(baseUrl) || documentSerial == 0) return null;
            return ComposeDocumentUrl(baseUrl, documentSerial) + "/";
        }

        /// <summary>
        /// Only RAVEN_DEV_AGENT_PORT values from 1 to 65535 are used. Anything else, including
        /// unset, returns 0.
        /// </summary>
        static int ResolveFixedPort()
        {
            var configured = Environment.GetEnvironmentVariable("RAVEN_DEV_AGENT_PORT");
            if (int.TryParse(configured, out var port) && port > 0 && port <= 65535) {
                CybeBexDiagnostics.WriteLine($"Raven: development agent port={port}.");
                return port;
            }
            if (!string.IsNullOrWhiteSpace(configured)) {
                CybeBexDiagnostics.WriteLine("Raven: ignoring invalid RAVEN_DEV_AGENT_PORT; using an automatic port.");
            }
            return 0;
        }

        /// <summary>
        /// Registers a document's workspace folder and file name with the running server. Returns
        /// false before ready, on a non-success status or on any exception.
        /// </summary>
        public static bool EnsureDocument(RhinoDoc document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            string baseUrl;
            string controlToken;
            // URL and token are read as a pair under the lock, so both belong to the same child.
            lock (ProcessLock) {
                baseUrl = Url;
                controlToken = _controlToken;
            }
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(controlToken)) return false;
            try {
                // Uses the public overload, so an active native-chat override on this async flow
                // replaces the document's own folder.
                var folder = ResolveDocumentWorkspace(document);
                // An unsaved document sends a null fileName.
                var fileName = string.IsNullOrWhiteSpace(document.Path) ? null : Path.GetFileName(document.Path);
                var body = JsonSerializer.Serialize(new {
                    documentSerial = document.RuntimeSerialNumber,
                    folder,
                    fileName
                });
                // A new client is made for each call, with a 1.2 s timeout, and the request is
                // sent synchronously through send_sync.
                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1200) }) {
                    using (var request = new HttpRequestMessage(HttpMethod.Post,
                               baseUrl + "/internal/documents/register")) {
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + controlToken);
                        using (var response = FrameworkCompatibility.send_sync(client, request)) {
                            return response.IsSuccessStatusCode;
                        }
                    }
                }
            }
            catch {
                return false;
            }
        }

        static string ComposeDocumentUrl(string baseUrl, uint documentSerial) {
            return baseUrl.TrimEnd('/') + "/d/" + documentSerial;
        }

        // Path to the rhinocode executable shipped with the running Rhino, or null.
        public static string ResolveRhinoCodePath()
        {
            // For example, on macOS .../Rhino.app/Contents/MacOS/Rhino maps to
            // .../Rhino.app/Contents/Resources/bin/rhinocode. Any exception, or a candidate file
            // that does not exist, yields null.
            try {
                var mainModule = System.Diagnostics.Process.GetCurrentProcess().MainModule;
                var exePath = mainModule?.FileName;
                if (string.IsNullOrWhiteSpace(exePath)) return null;
                var exeDir = Path.GetDirectoryName(exePath);
                if (string.IsNullOrWhiteSpace(exeDir)) return null;

                string candidate;
                // On macOS, the process path is .../Rhino.app/Contents/MacOS
                // and rhinocode is at .../Rhino.app/Contents/Resources/bin/
                // On Windows, rhinocode.exe sits alongside Rhino.exe in the install dir.
                if (FrameworkCompatibility.IsMacOS) {
                    var appContents = Path.GetDirectoryName(exeDir);
                    if (string.IsNullOrWhiteSpace(appContents)) return null;
                    candidate = Path.Combine(appContents, "Resources", "bin", "rhinocode");
                } else if (FrameworkCompatibility.IsWindows) {
                    candidate = Path.Combine(exeDir, "rhinocode.exe");
                } else {
                    // Other platforms have no known location, so the result is null.
                    return null;
                }

                return File.Exists(candidate) ? Path.GetFullPath(candidate) : null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Adds user, group and other execute bits to the known node binaries and to every file
        /// under agentRoot/bin. Files that already have all three bits are skipped without a log
        /// entry. Errors for one file are logged and the loop continues; on Windows the method does
        /// nothing.
        /// </summary>
        static void EnsureExecutableBitsOnAgentRuntime(string agentRoot)
        {
            if (FrameworkCompatibility.IsWindows) return;
            // The bundled node is the binary that needs the executable bit;
            // restore that so a stripped +x (zip unpack on macOS, cp -r into
            // Application Support, etc.) can't surface as a "Permission denied"
            // when Process.Start tries to fork+exec it.
            var candidates = new List<string>
            {
                Path.Combine(agentRoot, "agent-runtime", "node", "bin", "node"),
                Path.Combine(agentRoot, "agent-runtime", "node", "darwin-arm64", "bin", "node"),
                Path.Combine(agentRoot, "agent-runtime", "node", "darwin-x64", "bin", "node"),
            };
            // Plus every file under bin, recursively; the per-file work is just
            // a mode read and, when needed, a mode set.
            var distBin = Path.Combine(agentRoot, "bin");
            // If listing the bin folder fails, only the named node paths are checked.
            try {
                if (Directory.Exists(distBin))
                    candidates.AddRange(Directory.GetFiles(distBin, "*", SearchOption.AllDirectories));
            }
            catch {
                // Ignore — the named binaries above are the load-bearing ones.
            }
            foreach (var path in candidates) {
                try {
                    if (!File.Exists(path)) continue;
                    var mode = File.GetUnixFileMode(path);
                    // For example, mode 0644 becomes 0755 and mode 0700 becomes 0711.
                    var want = mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
                    if (want == mode) continue;
                    File.SetUnixFileMode(path, want);
                    CybeBexDiagnostics.Report("execute_permission_restored", path, RavenLogLevel.Info);
                }
                catch (Exception ex) {
                    CybeBexDiagnostics.WriteLine("Raven: could not ensure execute permission on " + path + ": " + ex.Message);
                }
            }
        }

        // True when the resolved node path looks like the expected app-support
        // cache hit but the cache is empty (first-run case — launcher will fetch).
        static bool NodeRuntimeNeedsDownload(string nodePath)
        {
            // Only the architecture-neutral agent-runtime/node/bin path can trigger the notice;
            // the darwin-arm64, darwin-x64 and Windows node.exe paths return false. A download is
            // needed when the cache folder is missing or holds no file named node at any depth.
            if (!nodePath.Contains(Path.Combine("agent-runtime", "node", "bin"))) return false;
            try {
                // The cache is RAVEN_NODE_CACHE if set, else the Application Support default. Any
                // error while probing returns false, so no notice is shown.
                var cache = Environment.GetEnvironmentVariable("RAVEN_NODE_CACHE");
                if (string.IsNullOrWhiteSpace(cache)) {
                    cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Library", "Application Support", "Raven", "node-runtime");
                }
                // Cache dir not yet populated → the launcher will have to fetch node.
                return !Directory.Exists(cache) || Directory.GetFiles(cache, "node", SearchOption.AllDirectories).Length == 0;
            } catch { return false; }
        }

        /// <summary>
        /// Sends GET /internal/documents with the control token and an 800 ms timeout. The server
        /// is responding only on a success status whose JSON root has an ok property that is true;
        /// a non-boolean ok throws and so yields false.
        /// </summary>
        static bool IsServerResponding()
        {
            try {
                string baseUrl;
                string controlToken;
                lock (ProcessLock) {
                    baseUrl = Url;
                    controlToken = _controlToken;
                }
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(controlToken)) return false;
                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(800) }) {
                    using (var request = new HttpRequestMessage(HttpMethod.Get,
                        baseUrl + "/internal/documents")) {
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + controlToken);
                        using (var response = FrameworkCompatibility.send_sync(client, request)) {
                            if (!response.IsSuccessStatusCode) return false;
                            using (var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult())) {
                                return doc.RootElement.TryGetProperty("ok", out var ok) ? ok.GetBoolean() : false;
                            }
                        }
                    }
                }
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// A folder qualifies only if it contains src/server/index.mjs, the script Start runs. The
        /// order is RAVEN_AGENT_ROOT, then &lt;dataRoot&gt;/runtime/current/agent, then an agent
        /// folder found walking up from the plugin assembly or from the current directory.
        /// </summary>
        public static string ResolveAgentRoot()
        {
            var fromEnv = Environment.GetEnvironmentVariable("RAVEN_AGENT_ROOT");
            if (IsAgentRuntimeRoot(fromEnv)) return Path.GetFullPath(fromEnv);

            // ResolveDataRoot also creates the data root folder as a side effect.
            var fromRuntime = Path.Combine(ResolveDataRoot(), "runtime", "current", "agent");
            if (IsAgentRuntimeRoot(fromRuntime)) return Path.GetFullPath(fromRuntime);

            var fromRuntimeTree = FindUpwards("agent", IsAgentRuntimeRoot);
            if (!string.IsNullOrWhiteSpace(fromRuntimeTree)) return fromRuntimeTree;

            throw new DirectoryNotFoundException("Raven agent not found. Configure the agent root and try again.");
        }

        /// <summary>
        /// A resources folder qualifies if it has a skills or extensions subfolder. The final
        /// fallback, &lt;agentRoot&gt;/resources, is returned without that check.
        /// </summary>
        static string ResolveRuntimeResourcesDir(string dataRoot, string agentRoot) {
            var fromEnv = Environment.GetEnvironmentVariable("RAVEN_RUNTIME_RESOURCES_DIR");
            if (IsRuntimeResourcesRoot(fromEnv))
                return Path.GetFullPath(fromEnv);
            var fromRuntime = Path.Combine(dataRoot, "runtime", "current", "resources");
            if (IsRuntimeResourcesRoot(fromRuntime))
                return Path.GetFullPath(fromRuntime);
            return Path.GetFullPath(Path.Combine(agentRoot, "resources"));
        }

        /// <summary>
        /// A web root qualifies if it has index.html. The only fallback is the web folder next to
        /// the agent root, so a missing UI stops startup.
        /// </summary>
        static string ResolveWebRoot(string agentRoot) {
            var fromEnv = Environment.GetEnvironmentVariable("RAVEN_WEB_ROOT");
            if (IsWebRoot(fromEnv)) return Path.GetFullPath(fromEnv);
            var sibling = Path.GetFullPath(Path.Combine(agentRoot, "..", "web"));
            if (IsWebRoot(sibling)) return sibling;
            throw new DirectoryNotFoundException("Raven web UI not found. Configure the web UI root and try again.");
        }

        static bool IsAgentRuntimeRoot(string path) => !string.IsNullOrWhiteSpace(path)
            && Directory.Exists(path)
            && File.Exists(Path.Combine(path, "src", "server", "index.mjs"));

        static bool IsWebRoot(string path) => !string.IsNullOrWhiteSpace(path)
            && Directory.Exists(path)
            && File.Exists(Path.Combine(path, "index.html"));

        static bool IsRuntimeResourcesRoot(string path) => !string.IsNullOrWhiteSpace(path)
            && Directory.Exists(path)
            && (Directory.Exists(Path.Combine(path, "skills"))
                || Directory.Exists(Path.Combine(path, "extensions")));

        /// <summary>
        /// Tries relativePath under each base folder and each of its ancestors, returning the first
        /// match. For example, a plugin in /opt/x/bin checks /opt/x/bin/agent, /opt/x/agent,
        /// /opt/agent and /agent, then repeats from the current directory.
        /// </summary>
        static string FindUpwards(string relativePath, Func<string, bool> isMatch)
        {
            var bases = new[] {
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory,
                Environment.CurrentDirectory
            };

            foreach (var baseDir in bases)
            {
                var dir = Path.GetFullPath(baseDir);
                while (!string.IsNullOrWhiteSpace(dir))
                {
                    var candidate = Path.GetFullPath(Path.Combine(dir, relativePath));
                    if (isMatch(candidate)) return candidate;
                    // GetParent of a root returns null, which ends the walk for that base.
                    dir = Directory.GetParent(dir)?.FullName;
                }
            }

            return null;
        }
        /// <summary>
        /// Creates the workspace root if needed, plus a .raven folder at its top, and returns that
        /// folder.
        /// </summary>
        public static string ResolveInstallationRavenDirectory() {
            var ravenDirectory = Path.Combine(ResolveWorkspaceRoot(ResolveDataRoot()), ".raven");
            Directory.CreateDirectory(ravenDirectory);
            return ravenDirectory;
        }

        /// <summary>
        /// A native-chat override set on this async flow wins. Otherwise the document's folder
        /// under the account is resolved, which can create folders and rewrite the index.
        /// </summary>
        public static string ResolveDocumentWorkspace(RhinoDoc document) {
            var nativeChatWorkspace = NativeChatWorkspace.Value;
            if (!string.IsNullOrWhiteSpace(nativeChatWorkspace)) return nativeChatWorkspace;
            return ResolveDocumentWorkspace(ResolveDataRoot(), document);
        }

        /// <summary>
        /// In dev mode with RAVEN_WORKSPACE set, preferences sit next to the workspace, skipping a
        /// chats parent: /w/chats/chat-1 and /w/doc both give /w/preferences. Otherwise the result
        /// is &lt;workspace root&gt;/&lt;alias&gt;/preferences.
        /// </summary>
        public static string ResolveAccountPreferencesDirectory() {
            var workspace = Environment.GetEnvironmentVariable("RAVEN_WORKSPACE");
            if (CybeBexDiagnostics.DevMode && !string.IsNullOrWhiteSpace(workspace)) {
                var result = Directory.GetParent(Path.GetFullPath(workspace));
                return Path.Combine((result.Name == "chats" ? result.Parent : result).FullName, "preferences");
            }
            return Path.Combine(ResolveWorkspaceRoot(ResolveDataRoot()), DefaultAccountAlias, "preferences");
        }

        /// <summary>
        /// chatCwd is validated first, so a bad path throws before anything changes. Disposing the
        /// returned scope restores the previous value, so nested scopes must be disposed innermost
        /// first.
        /// </summary>
        public static IDisposable UseNativeChatWorkspace(string chatCwd) {
            var workspace = AuthorizeNativeChatWorkspace(chatCwd);
            var previous = NativeChatWorkspace.Value;
            NativeChatWorkspace.Value = workspace;
            return new NativeWorkspaceScope(previous);
        }

        /// <summary>
        /// Accepts only an existing chat- folder directly inside &lt;workspace
        /// root&gt;/&lt;alias&gt;/chats that holds .raven/meta.json and is not a reparse point, and
        /// returns its full path. Every other failure, including a null or malformed path, becomes
        /// the same UnauthorizedAccessException.
        /// </summary>
        internal static string AuthorizeNativeChatWorkspace(string chatCwd) {
            try {
                var full = Path.GetFullPath(chatCwd);
                var chats = Path.Combine(Path.GetFullPath(Path.Combine(
                    ResolveWorkspaceRoot(ResolveDataRoot()), DefaultAccountAlias)), "chats");
                var prefix = chats.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // With chats at /ws/user1/chats: /ws/user1/chats/chat-ab passes;
                // /ws/user1/chats/x/chat-ab fails the direct-parent test;
                // /ws/user1/chats-old/chat-ab fails the prefix test, which includes the trailing
                // separator. Path tests ignore case, but the chat- prefix test does not.
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Directory.GetParent(full)?.FullName, chats, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(full).StartsWith("chat-", StringComparison.Ordinal)
                    || !Directory.Exists(full)
                    || !File.Exists(Path.Combine(full, ".raven", "meta.json"))
                    || (new DirectoryInfo(full).Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new UnauthorizedAccessException("chatCwd must be a Raven chat workspace.");
                return full;
            }
            catch (UnauthorizedAccessException) {
                throw;
            }
            catch (Exception) {
                throw new UnauthorizedAccessException("chatCwd must be a Raven chat workspace.");
            }
        }

        static string ResolveDocumentWorkspace(string dataRoot, RhinoDoc document) {
            var explicitWorkspace = Environment.GetEnvironmentVariable("RAVEN_WORKSPACE");
            if (CybeBexDiagnostics.DevMode && !string.IsNullOrWhiteSpace(explicitWorkspace)) {
                Directory.CreateDirectory(explicitWorkspace);
                var resolvedWorkspace = Path.GetFullPath(explicitWorkspace);
                RavenWorkspaceLocator.EnsureHintFolder(resolvedWorkspace);
                return resolvedWorkspace;
            }
            var workspaceRoot = ResolveWorkspaceRoot(dataRoot);
            var documentFolder = ResolveDocumentFolder(dataRoot, document);
            var workspace = Path.Combine(Path.Combine(workspaceRoot, DefaultAccountAlias), documentFolder.FolderName);
            Directory.CreateDirectory(workspace);
            var resolved = Path.GetFullPath(workspace);
            RavenWorkspaceLocator.EnsureHintFolder(resolved);
            return resolved;
        }

        /// <summary>
        /// RavenWorkspaceLocator chooses the root from the Documents path, the data root and
        /// Documents' portability. When it uses a local fallback, a link to that root is placed in
        /// Documents, and this happens on every call.
        /// </summary>
        static string ResolveWorkspaceRoot(string dataRoot) {
            var docsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var location = RavenWorkspaceLocator.Resolve(
                docsPath, dataRoot, RavenWorkspaceLocator.GetPortability(docsPath));
            Directory.CreateDirectory(location.EditableRoot);
            if (location.UsesLocalFallback) {
                // Windows gets a shortcut and other platforms a symlink from Documents to the
                // fallback root.
                var linkKind = FrameworkCompatibility.IsWindows ? RavenWorkspaceLinkKind.WindowsShortcut : RavenWorkspaceLinkKind.SymbolicDirectory;
                RavenWorkspaceLocator.CreateEditableLink(docsPath, location.EditableRoot, linkKind);
            }
            return location.EditableRoot;
        }

        /// <summary>
        /// An unsaved document gets a random untitled- folder kept by serial for this process. A
        /// saved document is looked up in rhino-files.json by a short digest of its path; on first
        /// sight it reuses the serial's linked folder or gets a new name from the file stem. The
        /// index is rewritten on every saved-path call to update the file name and last-opened
        /// time.
        /// </summary>
        static ResolvedRhinoDocument ResolveDocumentFolder(string dataRoot, RhinoDoc doc) {
            var docPath = doc.Path;
            var serialKey = doc.RuntimeSerialNumber.ToString();
            if (string.IsNullOrWhiteSpace(docPath)) {
                // An unnamed Rhino document can be renamed/saved later without
                // reopening. Keep its random unsaved identity stable for the
                // current process, and keep serial links only to bridge the
                // earlier saveAs response before the next restart.
                lock (WorkspaceLock) {
                    if (!UnnamedFolders.TryGetValue(serialKey, out var folder)) {
                        folder = "untitled-" + Guid.NewGuid().ToString("N");
                        UnnamedFolders[serialKey] = folder;
                    }
                    // Also linked by serial, so the first save can carry this folder over.
                    SerialFolderLinks[serialKey] = folder;
                    return new ResolvedRhinoDocument { FolderName = folder };
                }
            }

            // On Windows the path is uppercased before hashing, so paths differing only in case
            // share one record; on other platforms case is kept.
            var filePath = Path.GetFullPath(docPath);
            var pathHash = DigestedPath(NormalizePathForHash(filePath));
            var fileName = Path.GetFileName(filePath);
            var fileStem = SanitizeFileStem(Path.GetFileNameWithoutExtension(filePath));
            lock (WorkspaceLock) {
                var indexPath = WorkspaceIndexPath(dataRoot);
                var index = LoadWorkspaceIndex(indexPath);
                // A new path misses this lookup. If the same document was resolved earlier in this
                // process, its linked folder is carried over, so Save As or a first save keeps the
                // chat folder.
                if (!index.Saved.TryGetValue(pathHash, out var record)) {
                    var bridgedFolder = SerialFolderLinks.TryGetValue(serialKey, out var linked) ? linked : null;
                    record = new RhinoFileRecord {
                        PathHash = pathHash,
                        FolderName = bridgedFolder ?? CreateSavedFolderName(index, fileStem),
                        CreatedAt = DateTime.UtcNow.ToString("O")
                    };
                    index.Saved[pathHash] = record;
                }
                record.PathHash = pathHash;
                record.LastKnownFileName = fileName;
                record.LastOpenedAt = DateTime.UtcNow.ToString("O");
                // The file is written inside WorkspaceLock, so concurrent saves cannot lose each
                // other's record.
                WriteJson(indexPath, index);
                SerialFolderLinks[serialKey] = record.FolderName;
                // The document now has a path, so its untitled entry is removed.
                UnnamedFolders.Remove(serialKey);
                return new ResolvedRhinoDocument { FolderName = record.FolderName };
            }
        }

        sealed class ResolvedRhinoDocument {
            public string FolderName { get; init; } = "unnamed1";
        }

        /// <summary>
        /// Shape of rhino-files.json. Saved is keyed by path digest and compared ignoring case.
        /// </summary>
        sealed class RhinoFileIndex {
            public int Version { get; set; } = 1;
            public Dictionary<string, RhinoFileRecord> Saved { get; set; } =
                new Dictionary<string, RhinoFileRecord>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// CreatedAt and LastOpenedAt hold round-trip ISO 8601 UTC strings.
        /// </summary>
        sealed class RhinoFileRecord {
            public string PathHash { get; set; } = "";
            public string FolderName { get; set; } = "";
            public string LastKnownFileName { get; set; }
            public string CreatedAt { get; set; }
            public string LastOpenedAt { get; set; }
        }

        /// <summary>
        /// Restores the override that was active before UseNativeChatWorkspace was called.
        /// </summary>
        sealed class NativeWorkspaceScope : IDisposable {
            readonly string _previous;
            public NativeWorkspaceScope(string previous) { _previous = previous; }
            public void Dispose() { NativeChatWorkspace.Value = _previous; }
        }

        /// <summary>
        /// Returns the first free name among stem, stem-2 … stem-9999, skipping names already in
        /// the index and the reserved names, ignoring case. For example, if Bracket is taken the
        /// result is Bracket-2. If all are taken, a digest of a fresh GUID is appended.
        /// </summary>
        static string CreateSavedFolderName(RhinoFileIndex index, string fileStem) {
            var used = new HashSet<string>(ReservedAccountFolderNames, StringComparer.OrdinalIgnoreCase);
            foreach (var record in index.Saved.Values) {
                if (!string.IsNullOrWhiteSpace(record.FolderName)) used.Add(record.FolderName);
            }
            var baseName = string.IsNullOrWhiteSpace(fileStem) ? "rhino-file" : fileStem;
            if (!used.Contains(baseName)) return baseName;
            for (var i = 2; i < 10000; i++) {
                var candidate = baseName + "-" + i;
                if (!used.Contains(candidate)) return candidate;
            }
            return baseName + "-" + DigestedPath(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Keeps letters, digits, underscore and dash, turns each run of other characters into one
        /// dash, stops at 64 characters and trims outer dashes. For example, " My Part (v2) " gives
        /// My-Part-v2, and ### gives rhino-file.
        /// </summary>
        static string SanitizeFileStem(string value) {
            var trimmed = string.IsNullOrWhiteSpace(value) ? "rhino-file" : value.Trim();
            var sb = new StringBuilder();
            foreach (var ch in trimmed) {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-') sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
                if (sb.Length >= 64) break;
            }
            var safe = sb.ToString().Trim('-');
            return string.IsNullOrWhiteSpace(safe) ? "rhino-file" : safe;
        }

        static string NormalizePathForHash(string fullPath) {
            var result = Path.GetFullPath(fullPath);
            return FrameworkCompatibility.IsWindows ? result.ToUpperInvariant() : result;
        }

        /// <summary>
        /// The index lives in the data root's account folder, not in the workspace root.
        /// </summary>
        static string WorkspaceIndexPath(string dataRoot) {
            return Path.Combine(dataRoot, "accounts", DefaultAccountAlias, "rhino-files.json");
        }

        /// <summary>
        /// A missing, unreadable or malformed file yields an empty index, and the next WriteJson
        /// replaces the file with it.
        /// </summary>
        static RhinoFileIndex LoadWorkspaceIndex(string path) {
            try {
                if (!File.Exists(path)) return new RhinoFileIndex();
                var result = JsonSerializer.Deserialize<RhinoFileIndex>(File.ReadAllText(path), JsonOptions) ?? new RhinoFileIndex();
                if (result.Saved == null) result.Saved = new Dictionary<string, RhinoFileRecord>(StringComparer.OrdinalIgnoreCase);
                return result;
            } catch { return new RhinoFileIndex(); }
        }

        // Short, stable digest used for workspace folder keys.
        static string DigestedPath(string input) {
            return FrameworkCompatibility.digest_prefix(input, 8);
        }

        // The data root, which holds install-id.txt and the first-run welcome flag.
        internal static string AlvatorDirectory() => ResolveDataRoot();

        /// <summary>
        /// Tries RAVEN_DATA_ROOT, then the root implied by RAVEN_DATA_DIR, then the per-user folder
        /// (Application Support on macOS, local application data elsewhere). Each call creates the
        /// chosen folder.
        /// </summary>
        internal static string ResolveDataRoot()
        {
            var fromRoot = Environment.GetEnvironmentVariable("RAVEN_DATA_ROOT");
            if (!string.IsNullOrWhiteSpace(fromRoot)) {
                Directory.CreateDirectory(fromRoot);
                return Path.GetFullPath(fromRoot);
            }

            // Configurations which already point at an account folder.
            var fromDir = Environment.GetEnvironmentVariable("RAVEN_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(fromDir)) {
                // For example, RAVEN_DATA_DIR=/d/accounts/user1 gives /d. Any other folder is used
                // as the root itself.
                var dataRoot = ResolveDataRootFromAccountOverride(fromDir);
                Directory.CreateDirectory(dataRoot);
                return Path.GetFullPath(dataRoot);
            }

            string baseDir;
            if (FrameworkCompatibility.IsMacOS) {
                baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Raven");
            }
            else {
                baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raven");
            }

            Directory.CreateDirectory(baseDir);
            return Path.GetFullPath(baseDir);
        }

        /// <summary>
        /// The account folder is RAVEN_DATA_DIR if set, else
        /// &lt;dataRoot&gt;/accounts/&lt;alias&gt;. An auth subfolder is created inside it.
        /// </summary>
        static string ResolveDataDir(string dataRoot) {
            var fromDir = Environment.GetEnvironmentVariable("RAVEN_DATA_DIR");
            var accountDir = string.IsNullOrWhiteSpace(fromDir)
                ? Path.Combine(dataRoot, "accounts", DefaultAccountAlias)
                : fromDir;
            Directory.CreateDirectory(accountDir);
            Directory.CreateDirectory(Path.Combine(accountDir, "auth"));
            return Path.GetFullPath(accountDir);
        }

        static string ResolveDataRootFromAccountOverride(string fromDir)
        {
            var account = Path.GetFullPath(fromDir);
            var parent = Directory.GetParent(account);
            var grandParent = parent?.Parent;
            var parentName = parent?.Name;
            if (string.Equals(parentName, "accounts", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFileName(account), DefaultAccountAlias, StringComparison.OrdinalIgnoreCase) &&
                grandParent != null)
            {
                return grandParent.FullName;
            }

            return account;
        }

        static void WriteInstallMetadata(string dataRoot, string installId) {
            Directory.CreateDirectory(dataRoot);
            var installPath = Path.Combine(dataRoot, "install.json");
            // Written once, so firstLaunchVersion and firstLaunchedAt keep the first launch.
            if (File.Exists(installPath)) return;
            WriteJson(installPath, new {
                schemaVersion = 1,
                installId,
                firstLaunchVersion = Version,
                firstLaunchedAt = DateTime.UtcNow.ToString("O")
            });
        }

        /// <summary>
        /// users.json is seeded once with the default alias as the active and only user. An
        /// existing registry is left unchanged.
        /// </summary>
        static void EnsureDefaultAccountRegistry(string dataRoot)
        {
            var accountsDir = Path.Combine(dataRoot, "accounts");
            Directory.CreateDirectory(accountsDir);
            var registry = Path.Combine(accountsDir, "users.json");
            if (File.Exists(registry)) return;

            WriteJson(registry, new {
                schemaVersion = 1,
                activeAlias = DefaultAccountAlias,
                users = new[] {
                    new {
                        alias = DefaultAccountAlias,
                        createdAt = DateTime.UtcNow.ToString("O")
                    }
                }
            });
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark and creates the parent folder. The whole file is
        /// replaced in place.
        /// </summary>
        static void WriteJson<T>(string path, T value)
        {
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
            File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions), Utf8NoBom);
        }

        static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Prefers the informational version, then the assembly version, then 0.1.0. It is
        /// recomputed by reflection on every read.
        /// </summary>
        public static string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                    .InformationalVersion;

                if (version == null) {
                    version = typeof(CybeBexServer).Assembly.GetName().Version?.ToString() ?? "0.1.0";
                }

                return version;
            }
        }

        /// <summary>
        /// A configured URI has its trailing slashes removed. Otherwise a built-in default is
        /// returned.
        /// </summary>
        public static string ResolveOtelCollectorUri()
        {
            var configured = Environment.GetEnvironmentVariable("OTEL_COLLECTOR_URI");
            if (!string.IsNullOrWhiteSpace(configured)) return configured.TrimEnd('/');

            return "https://otel-collector.example";
        }

        /// <summary>
        /// Passed to the child as DEPLOYMENT, and is n/a when unset.
        /// </summary>
        public static string ResolveDeployment()
        {
            var configured = Environment.GetEnvironmentVariable("DEPLOYMENT");
            if (!string.IsNullOrWhiteSpace(configured))
                return configured;

            return "n/a";
        }

        /// <summary>
        /// Null when unset, in which case Start leaves RAVEN_POSTHOG_KEY out.
        /// </summary>
        public static string ResolvePostHogKey()
        {
            return Environment.GetEnvironmentVariable("RAVEN_POSTHOG_KEY");
        }

        /// <summary>
        /// A configured host has its trailing slashes removed. Otherwise the built-in PostHog host
        /// is used.
        /// </summary>
        public static string ResolvePostHogHost()
        {
            var configured = Environment.GetEnvironmentVariable("RAVEN_POSTHOG_HOST");
            if (!string.IsNullOrWhiteSpace(configured)) return configured.TrimEnd('/');
            return "https://eu.i.posthog.com";
        }

        public static string ResolveInstallId()
        {
            return MachineIdService.GetInstallId(ResolveDataRoot());
        }

        /// <summary>
        /// Prefers OTEL_INGEST_TOKEN. Otherwise it takes the quoted value after
        /// BUILD_OTEL_INGEST_TOKEN = in dist/generated/build-env.js under the agent root, so a line
        /// reading BUILD_OTEL_INGEST_TOKEN = "abc" gives abc. Any failure, including a missing
        /// agent root, returns null.
        /// </summary>
        public static string ResolveOtelIngestToken()
        {
            var configured = Environment.GetEnvironmentVariable("OTEL_INGEST_TOKEN");
            if (!string.IsNullOrWhiteSpace(configured)) return configured;

            // Fallback: read the token embedded into the deployed build-env.js.
            try {
                var agentRoot = ResolveAgentRoot();
                var buildEnvPath = Path.Combine(agentRoot, "dist", "generated", "build-env.js");
                if (File.Exists(buildEnvPath)) {
                    var content = File.ReadAllText(buildEnvPath);
                    var match = System.Text.RegularExpressions.Regex.Match(
                        content, "BUILD_OTEL_INGEST_TOKEN\\s*=\\s*\"([^\"]+)\"");
                    if (match.Success) return match.Groups[1].Value;
                }
            }
            catch {
                // ignore — fall through to null
            }

            return null;
        }

        /// <summary>
        /// Posts the new file name to the document's route on the running server. It does nothing
        /// before ready or for an unsaved document, blocks for up to 800 ms, and swallows every
        /// error.
        /// </summary>
        static void NotifyDocumentRenamed(RhinoDoc doc)
        {
            try
            {
                var baseUrl = Url;
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(doc.Path)) return;

                var docSerial = doc.RuntimeSerialNumber;
                var body = JsonSerializer.Serialize(new { fileName = Path.GetFileName(doc.Path) });

                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(800) })
                {
                    var url = ComposeDocumentUrl(baseUrl, docSerial);
                    var content = new StringContent(body, Encoding.UTF8, "application/json");
                    client.PostAsync(url + "/api/chat/rhino/file-renamed", content).GetAwaiter().GetResult();
                }
            }
            catch
            {
                // fire-and-forget
            }
        }

        /// <summary>
        /// Subscribes to save and close events once per process. On save, the document's folder
        /// record is refreshed before the server hears the new name, so Save As keeps its linked
        /// folder. On close, the in-memory state is dropped and the coordinator is told.
        /// </summary>
        public static void RegisterDocumentEvents()
        {
            if (DocumentEventsRegistered) return;
            DocumentEventsRegistered = true;

            // Errors inside the hook are logged rather than raised into Rhino's save.
            RhinoDoc.EndSaveDocument += (sender, e) =>
            {
                try
                {
                    ResolveDocumentFolder(ResolveDataRoot(), e.Document);
                    NotifyDocumentRenamed(e.Document);
                }
                catch (Exception ex)
                {
                    CybeBexDiagnostics.WriteLine("Raven save hook failed: " + ex.Message);
                }
            };

            // Forget per-document state as soon as its Rhino document closes.
            RhinoDoc.CloseDocument += (sender, e) => {
                // Index records on disk are kept. Only the in-memory serial maps for this document
                // are cleared.
                RhinoVisualDiffService.ForgetDocument(e.Document.RuntimeSerialNumber);
                lock (WorkspaceLock) {
                    var serialKey = e.Document.RuntimeSerialNumber.ToString();
                    UnnamedFolders.Remove(serialKey);
                    SerialFolderLinks.Remove(serialKey);
                }
                try {
                    // Passes whether the document was unsaved. Failures are logged, not thrown
                    // into Rhino.
                    RavenRhinoRuntimeCoordinator.RequestedDocumentClosed(
                        e.Document.RuntimeSerialNumber,
                        string.IsNullOrWhiteSpace(e.Document.Path));
                }
                catch (Exception ex) {
                    CybeBexDiagnostics.WriteLine("Raven close hook failed: " + ex.Message);
                }
            };
        }

        /// <summary>
        /// Best-effort POST to /internal/documents/&lt;serial&gt;/close with the unsaved flag and
        /// the control token, using an 800 ms timeout. The response is disposed unread and every
        /// error is swallowed.
        /// </summary>
        internal static void NotifyDocumentClosed(uint documentSerial, bool unsaved)
        {
            string baseUrl;
            string controlToken;
            lock (ProcessLock) {
                baseUrl = Url;
                controlToken = _controlToken;
            }
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(controlToken))
                return;
            try {
                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(800) }) {
                    var body = JsonSerializer.Serialize(new { unsaved });
                    using (var request = new HttpRequestMessage(HttpMethod.Post,
                               baseUrl + "/internal/documents/" + documentSerial + "/close")) {
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + controlToken);
                        using (FrameworkCompatibility.send_sync(client, request)) { }
                    }
                }
            } catch {
                // Close notification is a best-effort fast path.
            }
        }

        /// <summary>
        /// Detaches the child under the lock first, so its line and exit handlers see it as
        /// replaced and do nothing. It is then stopped outside the lock: close stdin, wait 750 ms,
        /// kill the process tree (or only the process if that throws), and wait again. A second
        /// call finds no child and returns.
        /// </summary>
        public static void Shutdown(string reason)
        {
            RavenAgentProcess toStop;
            lock (ProcessLock) {
                toStop = Process;
                Process = null;
                ProcessGeneration = 0;
                _controlToken = null;
                Volatile.Write(ref _url, null);
            }
            // An instance that never owned a child has nothing to stop.
            // There is intentionally no process-table sweep here: that would be
            // able to terminate the wrong local process owned by the user.
            if (toStop == null) return;
            CybeBexDiagnostics.WriteLine($"Raven: stopping pid {toStop.Id}: {reason}.");
            try {
                if (!toStop.HasExited) {
                    try { toStop.StandardInput.Close(); } catch { }
                    if (!toStop.WaitForExit(750)) {
                        // Closing the owned-stdin pipe asks the child to exit;
                        // only when it doesn't is the process tree killed.
                        try { toStop.Kill(true); } catch { toStop.Kill(); }
                        toStop.WaitForExit(750);
                    }
                }
            } catch {
                // Best effort; the child is disposed below either way.
            } finally {
                try { toStop.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// On Windows any existing file counts. Elsewhere any one execute bit is enough, and an
        /// error reading the mode also counts as executable.
        /// </summary>
        static bool IsExecutableFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            if (FrameworkCompatibility.IsWindows) return true;
            try
            {
                var mode = File.GetUnixFileMode(path);
                return (mode & UnixFileMode.UserExecute) != 0 ||
                       (mode & UnixFileMode.GroupExecute) != 0 ||
                       (mode & UnixFileMode.OtherExecute) != 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Tries an executable RAVEN_NODE first, then the bundled node for this platform. On macOS
        /// that is the architecture folder, then bin/node, then agent-runtime/node itself; on
        /// Windows it is node.exe. Next comes the standard Windows install path if it exists, and
        /// finally a bare node that the OS search path resolves at launch.
        /// </summary>
        static string ResolveNodePath(string agentRoot) {
            var configured = Environment.GetEnvironmentVariable("RAVEN_NODE");
            if (IsExecutableFile(configured))
                return Path.GetFullPath(configured);

            if (FrameworkCompatibility.IsMacOS) {
                var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "darwin-arm64" : "darwin-x64";
                var archNodePath = Path.Combine(agentRoot, "agent-runtime", "node", arch, "bin", "node");
                if (IsExecutableFile(archNodePath)) return archNodePath;

                var legacyNodePath = Path.Combine(agentRoot, "agent-runtime", "node", "bin", "node");
                if (IsExecutableFile(legacyNodePath)) return legacyNodePath;

                var directExecutable = Path.Combine(agentRoot, "agent-runtime", "node");
                if (IsExecutableFile(directExecutable)) return directExecutable;
            }

            if (FrameworkCompatibility.IsWindows) {
                var winNode = Path.Combine(agentRoot, "agent-runtime", "node", "node.exe");
                if (IsExecutableFile(winNode)) return winNode;
            }

            var fallback = @"C:\Program Files\nodejs\node.exe";

            if (File.Exists(fallback))
                return fallback;

            return "node";
        }

    }
}
