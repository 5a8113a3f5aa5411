/*
 * Turns Rhino document requests into runtime starts, registrations, restarts and shutdowns by
 * asking one shared RavenRuntimeLifecycle for a decision and then acting on it through
 * CybeBexServer, CybeBexDiagnostics and CybeBexPanel. A request either registers the document with
 * a running runtime or, when the lifecycle grants a start, launches the process under a new
 * generation number. The process callbacks RuntimeProcessStarted and RuntimeProcessExited carry
 * that generation back, so reports from a superseded start are ignored. Closing the last requested
 * document, or Rhino shutdown, stops the runtime, and panel refreshes and re-registrations are
 * marshalled onto the Rhino UI thread.
 */
using System;

namespace CybeBex
{
    /// <summary>
    /// Routes Raven work across all Rhino documents on the one Rhino UI thread and one process.
    /// </summary>
    public static class RavenRhinoRuntimeCoordinator
    {
        /// <summary>
        /// Plug-in id used to check whether that plug-in is loaded, and to load it if it is not,
        /// before the script server command runs.
        /// </summary>
        private static readonly Guid RhinoCodePluginId = new Guid("c9cba87a-23ce-4f15-a918-97645c05cde7");
        /// <summary>
        /// Every document and callback goes through this single instance, so all state reads and
        /// transitions share its lock.
        /// </summary>
        private static readonly RavenRuntimeLifecycle Lifecycle = new RavenRuntimeLifecycle();

        public static RavenRuntimeState State => Lifecycle.State;
        public static string? Failure => Lifecycle.Failure;

        public static uint[] RequestedDocumentSerials()
        {
            return Lifecycle.GetRequestedDocumentSerials();
        }

        public static bool IsRequested(uint documentSerial)
        {
            return Lifecycle.IsDocumentRequested(documentSerial);
        }

        /// <summary>Request the runtime for an open Rhino document, allowing recovery after a failure.</summary>
        public static void Request(Rhino.RhinoDoc document) => EnsureStarted(document, retryFailed: true);

        /// <summary>Request the runtime for an open Rhino document without retrying a failed runtime.</summary>
        public static void EnsureStarted(Rhino.RhinoDoc document) => EnsureStarted(document, retryFailed: false);

        /// <summary>
        /// retryFailed is true only for Request, so only an explicit request can leave the Failed
        /// state; automatic restarts and EnsureStarted leave it alone. The lifecycle decides among
        /// three outcomes: register with a running runtime, start a new generation, or do nothing.
        /// </summary>
        private static void EnsureStarted(Rhino.RhinoDoc document, bool retryFailed)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var decision = Lifecycle.BeginRequest(document.RuntimeSerialNumber, retryFailed);
            // Register is only granted while the runtime is Running, so the document joins the
            // existing process without a new start.
            if (decision.Register)
            {
                CybeBexServer.EnsureDocument(document);
                return;
            }

            // A do-nothing decision while Starting or Failed still leaves the serial in the
            // requested set. RuntimeProcessStarted registers it later, or a restart starts for it.
            if (!decision.Start)
            {
                return;
            }

            int generation = decision.Generation;
            string correlationId = CybeBexDiagnostics.BeginStartupAttempt(generation);
            CybeBexDiagnostics.WriteLine($"Raven: runtime generation {generation} starting for documents [{DocumentSerialsForLog()}].");
            CybeBexDiagnostics.ReportStartupStage("runtime_start", "started", RavenLogLevel.Info, attemptId: correlationId, attributes: GenerationDiagnostics(generation));
            try
            {
                StartRuntime(document, generation, correlationId);
            }
            catch (Exception exception)
            {
                // MarkFailed only takes effect while this generation is current and still
                // Starting. The exception is rethrown after the panel refresh, so the caller still
                // sees it.
                Lifecycle.MarkFailed(generation, exception.Message);
                CybeBexDiagnostics.ReportStartupStage("runtime_start", "failed", RavenLogLevel.Error, exception, correlationId, GenerationDiagnostics(generation));
                NotifyUi();
                throw;
            }
        }

        private static void StartRuntime(Rhino.RhinoDoc document, int generation, string correlationId)
        {
            // The || short-circuits, so LoadPlugIn runs only when the plug-in is missing or not
            // loaded. Failure here and at the script server is only reported as a warning, and
            // startup continues.
            bool rhinoCodeLoaded = (Rhino.PlugIns.PlugIn.GetPlugInInfo(RhinoCodePluginId)?.IsLoaded ?? false) ||
                Rhino.PlugIns.PlugIn.LoadPlugIn(RhinoCodePluginId, suppressErrorMessage: true, showCancelButton: false);
            CybeBexDiagnostics.ReportStartupStage("rhinocode_load", rhinoCodeLoaded ? "succeeded" : "failed", rhinoCodeLoaded ? RavenLogLevel.Info : RavenLogLevel.Warn, attemptId: correlationId, attributes: GenerationDiagnostics(generation));

            bool rhinoCodeScriptServerStarted = Rhino.RhinoApp.RunScript("-_StartScriptServer", echoToCommandLine: false);
            CybeBexDiagnostics.ReportStartupStage("script_server_start", rhinoCodeScriptServerStarted ? "succeeded" : "failed", rhinoCodeScriptServerStarted ? RavenLogLevel.Info : RavenLogLevel.Warn, attemptId: correlationId, attributes: GenerationDiagnostics(generation));

            // Rechecked after the plug-in load and script command because a shutdown or a newer
            // generation may have arrived meanwhile. The start is then abandoned without changing
            // the state the other caller set.
            if (!Lifecycle.BeginRuntimeProcessStart(generation))
            {
                var diagnostics = GenerationDiagnostics(generation);
                diagnostics["error_code"] = "lifecycle_cancelled_start";
                CybeBexDiagnostics.ReportStartupStage("runtime_start", "failed", RavenLogLevel.Warn, attemptId: correlationId, attributes: diagnostics);
                return;
            }

            CybeBexServer.Start(document, generation);
        }

        /// <summary>
        /// Returns false and does nothing for a stale generation or when the state is not Starting.
        /// The serials are snapshotted before marshalling, and serials whose document no longer
        /// resolves are skipped. Later requests see Running and register themselves.
        /// </summary>
        internal static bool RuntimeProcessStarted(int generation, int processId)
        {
            if (!Lifecycle.MarkRunning(generation))
            {
                return false;
            }

            uint[] documents = RequestedDocumentSerials();
            CybeBexDiagnostics.WriteLine($"Raven: runtime generation {generation} is running (pid {processId}) for documents [{string.Join(",", documents)}].");
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                foreach (uint serial in documents)
                {
                    Rhino.RhinoDoc? current = Rhino.RhinoDoc.FromRuntimeSerialNumber(serial);
                    if (current != null)
                    {
                        CybeBexServer.EnsureDocument(current);
                    }
                }
                CybeBexPanel.RefreshDocuments(documents);
            }));
            return true;
        }

        /// <summary>
        /// Ignored for a stale generation or when the state is Stopping or Stopped, so intended
        /// shutdowns are not reported. Example: exits 20 s apart give failed=true and
        /// restart=false. A first exit, or one more than 30 s after the previous exit, gives
        /// Stopped with a restart while documents remain requested.
        /// </summary>
        internal static void RuntimeProcessExited(int generation, int processId, int? exitCode, System.Collections.Generic.Dictionary<string, string>? diagnostics = null)
        {
            RavenExitDecision decision = Lifecycle.HandleProcessExit(generation, exitCode, DateTime.UtcNow);
            if (!decision.Handled)
            {
                return;
            }

            // Copies the caller's dictionary so the keys added below do not alter it.
            var values = diagnostics == null ? new System.Collections.Generic.Dictionary<string, string>() : new System.Collections.Generic.Dictionary<string, string>(diagnostics);
            values["raven.runtime_generation"] = generation.ToString();
            values["process_id"] = processId.ToString();
            values["exit_code"] = exitCode?.ToString() ?? "unknown";
            values["restart"] = decision.Restart.ToString().ToLowerInvariant();
            values["failed"] = decision.Failed.ToString().ToLowerInvariant();
            CybeBexDiagnostics.Report("runtime_exited_unexpectedly", $"runtime generation {generation} pid {processId} exited with code {exitCode?.ToString() ?? "unknown"}; restart={decision.Restart}, failed={decision.Failed}.", RavenLogLevel.Warn, attributes: values);
            NotifyUi();
            if (!decision.Restart)
            {
                return;
            }

            // The restart uses retryFailed false, so it starts from Stopped but not from a Failed
            // state reached in the meantime. It uses the lowest-serial requested document that is
            // still open.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var document = FirstRequestedDocument();
                if (document != null)
                {
                    EnsureStarted(document, retryFailed: false);
                }
            }));
        }

        /// <summary>
        /// Requested is false when the serial was never requested or was already cleared, such as
        /// after Rhino shutdown.
        /// </summary>
        internal static void RequestedDocumentClosed(uint serialNumber, bool unsaved)
        {
            RavenCloseDecision decision = Lifecycle.MarkDocumentClosed(serialNumber);
            if (!decision.Requested)
            {
                return;
            }

            CybeBexDiagnostics.WriteLine($"Raven: document {serialNumber} closed.");
            CybeBexServer.NotifyDocumentClosed(serialNumber, unsaved);
            if (decision.Stop)
            {
                // The set is already empty here, and ownerClosing stays false, so a later request
                // can start a new generation.
                Shutdown("final requested Rhino document closed", clearRequestedDocuments: false);
            }
        }

        /// <summary>
        /// ownerClosing is sticky, so after this every BeginRequest returns a do-nothing decision.
        /// </summary>
        public static void Shutdown() => Shutdown("Rhino shutdown", clearRequestedDocuments: true, ownerClosing: true);

        private static void Shutdown(string reason, bool clearRequestedDocuments, bool ownerClosing = false)
        {
            // Setting Stopping before the server shuts down makes HandleProcessExit ignore the
            // process exit this causes.
            int generation = Lifecycle.BeginShutdown(ownerClosing, clearRequestedDocuments);
            CybeBexDiagnostics.WriteLine($"Raven: stopping runtime generation {generation}: {reason}.");
            CybeBexServer.Shutdown(reason);
            Lifecycle.MarkStopped();
        }

        /// <summary>
        /// Walks serials in ascending order and returns null when none resolve to an open document.
        /// </summary>
        private static Rhino.RhinoDoc? FirstRequestedDocument()
        {
            foreach (uint serial in RequestedDocumentSerials())
            {
                Rhino.RhinoDoc? document = Rhino.RhinoDoc.FromRuntimeSerialNumber(serial);
                if (document != null)
                {
                    return document;
                }
            }
            return null;
        }

        private static string DocumentSerialsForLog() => string.Join(",", RequestedDocumentSerials());
        private static System.Collections.Generic.Dictionary<string, string> GenerationDiagnostics(int generation) => new System.Collections.Generic.Dictionary<string, string>
        {
            ["raven.runtime_generation"] = generation.ToString()
        };

        /// <summary>
        /// Exceptions from scheduling the refresh are swallowed so they cannot replace the
        /// exception EnsureStarted rethrows or interrupt exit handling.
        /// </summary>
        private static void NotifyUi()
        {
            uint[] serials = RequestedDocumentSerials();
            try
            {
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => CybeBexPanel.RefreshDocuments(serials)));
            }
            catch
            {
            }
        }
    }
}
