/*
 * Entry point that starts the plugin and shuts it down. The static constructor runs once, before
 * the first use of the class: it initializes telemetry, registers document events and hooks three
 * shutdown events. Launch runs the startup steps in order and reports any failure both to
 * diagnostics and in a message box.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace CybeBex
{
    public static class CybeBexLauncher
    {
        static CybeBexLauncher()
        {
            CybeBexDiagnostics.InitializeTelemetry();
            CybeBexServer.RegisterDocumentEvents();
            // Shutdown is attached to three separate events, so it can run more than once in a
            // process, and each run reports plugin_shutdown again.
            RhinoApp.Closing += (s, e) => Shutdown();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Shutdown();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Shutdown();
        }

        public static void Launch(RhinoDoc document)
        {
            try
            {
                RavenFirstRunWelcome.MarkLaunched();
                // The runtime is requested before the panel opens, and the update check runs last.
                RavenRhinoRuntimeCoordinator.Request(document);
                CybeBexPanel.Open(document);
                RavenUpdateNotice.CheckInBackground();
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report(
                    "plugin_launch_failed",
                    ex.Message,
                    RavenLogLevel.Error,
                    ex);
                // The user sees only the exception message; the full exception goes to the report
                // above.
                MessageBox.Show($"Failed to launch Raven:\n\n{ex.Message}", "Raven", MessageBoxType.Error);
            }
        }

        public static void EnsureReady(RhinoDoc document)
        {
            // Starts the runtime without marking a launch or opening the panel.
            RavenRhinoRuntimeCoordinator.EnsureStarted(document);
        }

        public static void Shutdown()
        {
            // Uses the single-argument Report, so this is logged at Info level, echoed to the
            // command line and sent as telemetry.
            CybeBexDiagnostics.Report("plugin_shutdown");
            RavenRhinoRuntimeCoordinator.Shutdown();
            try
            {
                // Any failure while closing the panel is ignored, after the runtime has already
                // been shut down.
                Panels.ClosePanel(CybeBexPanel.PanelId);
            }
            catch { }
        }
    }
}
