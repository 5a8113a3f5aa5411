/*
 * Registers the Rhino plug-in, which loads at startup and sets up its subsystems in a fixed
 * sequence inside OnLoad. A stage string is advanced before each step, so a failure is reported in
 * both the error message and telemetry under the step that threw. The first-run welcome waits for
 * Rhino's first Idle event, and OnShutdown tears down LiveScript orchestration.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using CybeBex.LiveScript;

// The plug-in id that RavenToolbarOverrideInstaller registers the toolbar under.
[assembly: System.Runtime.InteropServices.Guid("5f3a9e39-931e-4200-8555-0dd7b15d6d42")]

namespace CybeBex;

public sealed class CybeBexRhinoPlugin : PlugIn
{
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override void ObjectPropertiesPages(ObjectPropertiesPageCollection collection)
    {
        collection.Add(new LiveScriptObjectPropertiesPage());
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        var startedAt = DateTime.UtcNow;
        // Tracks the step in progress and is overwritten just before each call, so on an exception
        // it names the step that threw; for example, a throw from Install leaves it as
        // toolbar_install.
        var stage = "plugin_load";
        // Telemetry writes install-id.txt, so the welcome's fresh-install check runs before it.
        RavenFirstRunWelcome.CheckFreshInstall();
        CybeBexDiagnostics.InitializeTelemetry();
        CybeBexDiagnostics.ReportStartupStage(stage, "started");
        try
        {
            stage = "rhino_history_init";
            RhinoHistory.InitializeAtStartup();
            stage = "live_script_init";
            RhinoLiveScriptOrchestrator.Initialize(CybeBexServer.ResolveDocumentWorkspace);
            stage = "native_bridge_register";
            RavenNativeExecutionBridge.Register(RavenNativeCommandExecutor.Execute);
            stage = "panel_register";
            Panels.RegisterPanel(this, typeof(CybeBexPanel), "Raven", typeof(CybeBexIcon).Assembly, "CybeBex.Resources.Raven.svg", PanelType.PerDoc);
            Panels.RegisterPanel(this, typeof(LiveScriptPanel), "LiveScript", typeof(LiveScriptPanelIcon).Assembly, "CybeBex.Resources.HorizontalSliders.svg", PanelType.PerDoc);
            stage = "toolbar_install";
            RavenToolbarOverrideInstaller.Install();
            stage = "welcome_register";
            // Showing the welcome is put off until Rhino first goes idle, after this method has
            // returned.
            RhinoApp.Idle += OnIdleShowWelcome;
            CybeBexDiagnostics.ReportStartupStage(
                "plugin_load",
                "succeeded",
                attributes: ElapsedAttributes(startedAt)
            );
            return LoadReturnCode.Success;
        }
        catch (Exception error)
        {
            errorMessage = $"Raven failed during {stage}: {error.Message}";
            var attributes = ElapsedAttributes(startedAt);
            attributes["failed_stage"] = stage;
            CybeBexDiagnostics.ReportStartupStage(
                "plugin_load",
                "failed",
                RavenLogLevel.Error,
                error,
                attributes: attributes
            );
            // ErrorShowDialog makes Rhino show errorMessage to the user rather than failing the
            // load silently.
            return LoadReturnCode.ErrorShowDialog;
        }
    }

    protected override void OnShutdown()
    {
        RhinoLiveScriptOrchestrator.Shutdown();
        base.OnShutdown();
    }

    private static void OnIdleShowWelcome(object? sender, EventArgs e)
    {
        // Unsubscribing first makes the handler run only once, even if MaybeShow throws; a failure
        // goes to telemetry instead of escaping into Rhino's idle loop.
        RhinoApp.Idle -= OnIdleShowWelcome;
        try
        {
            RavenFirstRunWelcome.MaybeShow();
        }
        catch (Exception error)
        {
            CybeBexDiagnostics.ReportStartupStage(
                "first_run_welcome",
                "failed",
                RavenLogLevel.Error,
                error
            );
        }
    }

    /// <summary>
    /// Builds the telemetry attributes with the time since startedAt in whole milliseconds; the
    /// cast truncates and Math.Max turns a backwards clock step into 0, so 1500.7 ms gives "1500".
    /// </summary>
    private static Dictionary<string, string> ElapsedAttributes(DateTime startedAt) =>
        new()
        {
            ["elapsed_ms"] = Math.Max(
                    0L,
                    (long)(DateTime.UtcNow - startedAt).TotalMilliseconds
                )
                .ToString(),
        };
}
