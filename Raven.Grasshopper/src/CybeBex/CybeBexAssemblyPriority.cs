/*
 * Hooks the plug-in into Grasshopper at load time, then attaches its own widgets and one tag
 * artist to each canvas exactly once. PriorityLoad registers the core dispatch and
 * review-checkpoint handlers and subscribes to canvas events. It also covers any canvas that
 * already exists and clears a legacy overlay setting. Both canvas events and the direct call for
 * an existing canvas lead into EnsureWidget and EnsureArtist. Those two methods share static weak
 * tables keyed by canvas, so an entry disappears once its canvas is collected. Start, success and
 * failure are each reported with the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using CybeBex.CanvasUI;

namespace CybeBex
{
    /// <summary>
    /// Grasshopper calls PriorityLoad on a GH_AssemblyPriority subclass while it loads plug-in
    /// assemblies, before the plug-in's canvas tools are in use.
    /// </summary>
    public sealed class CybeBexAssemblyPriority : GH_AssemblyPriority
    {
        /// <summary>
        /// Weak tables tie each widget to its canvas lifetime and make repeated signals for the
        /// same canvas add nothing twice.
        /// </summary>
        private static readonly ConditionalWeakTable<GH_Canvas, CybeBexWidget> Widgets =
            new ConditionalWeakTable<GH_Canvas, CybeBexWidget>();
        private static readonly ConditionalWeakTable<GH_Canvas, CybeBexTagsWidget> TagWidgets =
            new ConditionalWeakTable<GH_Canvas, CybeBexTagsWidget>();
        private static readonly ConditionalWeakTable<GH_Canvas, CybeBexGroupCardsWidget> GroupCardWidgets =
            new ConditionalWeakTable<GH_Canvas, CybeBexGroupCardsWidget>();
        private static readonly ConditionalWeakTable<GH_Canvas, CybeBexUtilitiesWidget> UtilitiesWidgets =
            new ConditionalWeakTable<GH_Canvas, CybeBexUtilitiesWidget>();
        private static readonly ConditionalWeakTable<GH_Canvas, CybeBexZonesEditor> ZoneEditors =
            new ConditionalWeakTable<GH_Canvas, CybeBexZonesEditor>();
        private static readonly ConditionalWeakTable<GH_Canvas, CybeBexSearchWidget> SearchWidgets =
            new ConditionalWeakTable<GH_Canvas, CybeBexSearchWidget>();
        private static readonly ConditionalWeakTable<GH_Canvas, CybeBexCanvasArtist> Artists =
            new ConditionalWeakTable<GH_Canvas, CybeBexCanvasArtist>();

        /// <summary>
        /// Runs the load steps in order and returns Proceed only when every step succeeds; any
        /// exception is reported and then escapes.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            // Captured once and read by both the success and failure reports, so each one measures
            // the whole load from this point.
            DateTime startedAt = DateTime.UtcNow;
            // Updated before each step so the failure report names the stage that threw.
            string failedStage = "grasshopper_priority_load";
            // These two calls come before the try, so an exception thrown here is not reported
            // with a failed_stage.
            CybeBexDiagnostics.InitializeTelemetry();
            CybeBexDiagnostics.ReportStartupStage(
                failedStage,
                "started",
                RavenLogLevel.Info);
            try
            {
            failedStage = "grasshopper_handlers_register";
            // Each registration hands a core-service method to a coordinator as a delegate, so the
            // core can call into Grasshopper-side code.
            RavenNativeOperations.RegisterGrasshopperHandler(
                Raven.Core.Services.RavenNativeGrasshopperOperations.Dispatch);
            RavenHistoryCheckpointCoordinator.RegisterGrasshopperHandler(
                Raven.Core.Services.RavenGhReviewCoordinator.MoveCheckpoint);
            RavenHistoryCheckpointCoordinator.RegisterGrasshopperAcceptHandler(
                Raven.Core.Services.RavenGhReviewCoordinator.AcceptCheckpoint);
            RavenHistoryCheckpointCoordinator.RegisterGrasshopperClearAllHandler(
                Raven.Core.Services.RavenGhReviewCoordinator.ClearAllReviews);
            failedStage = "grasshopper_canvas_register";
            // Canvases created later are covered by these events; one that already exists at load
            // has to be handled directly below.
            GH_Canvas.WidgetListCreated += OnWidgetListCreated;
            Instances.CanvasCreated += EnsureArtist;
            // ActiveCanvas is null when no canvas exists yet; in that case the two event
            // subscriptions above handle the first canvas instead.
            if (Instances.ActiveCanvas != null)
            {
                EnsureWidget(Instances.ActiveCanvas, Instances.ActiveCanvas.Widgets);
                EnsureArtist(Instances.ActiveCanvas);
            }
            // Runs after registration so both overlays are never drawing labels once this plug-in
            // is active.
            RetireLegacyNicknameOverlay();
            CybeBexDiagnostics.WriteLine("Raven loaded. Click the Raven canvas widget to open chat, or drag it to reposition.");
            // The elapsed time is truncated to whole milliseconds, clamped at zero in case the
            // clock moved backwards, and formatted invariantly. For example, 1234.7 ms is reported
            // as "1234".
            CybeBexDiagnostics.ReportStartupStage(
                "grasshopper_priority_load",
                "succeeded",
                RavenLogLevel.Info,
                null,
                null,
                new Dictionary<string, string>
                {
                    ["elapsed_ms"] = Math.Max(
                        0,
                        (long)(DateTime.UtcNow - startedAt).TotalMilliseconds)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            catch (Exception error)
            {
                // failed_stage holds the last value assigned before the throw. For example, if the
                // checkpoint handler registration throws, it reports
                // "grasshopper_handlers_register".
                CybeBexDiagnostics.ReportStartupStage(
                    "grasshopper_priority_load",
                    "failed",
                    RavenLogLevel.Error,
                    error,
                    null,
                    new Dictionary<string, string>
                    {
                        ["elapsed_ms"] = Math.Max(
                            0,
                            (long)(DateTime.UtcNow - startedAt).TotalMilliseconds)
                            .ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["failed_stage"] = failedStage
                    });
                // The failure is logged and then rethrown, so a failed load is never reported as
                // Proceed.
                throw;
            }
            // Reached only when the try block completes without an exception.
            return GH_LoadingInstruction.Proceed;
        }

        /// <summary>
        /// Best effort: any settings error is swallowed so the overlay check can never abort
        /// plug-in loading.
        /// </summary>
        private static void RetireLegacyNicknameOverlay()
        {
            try
            {
                // A null settings server, or a missing key (read with a default of false), ends
                // the method without changing anything.
                GH_SettingsServer settings = Instances.Settings;
                if (settings == null || !settings.GetValue("Raven.NicknameOverlay.Enabled", false))
                {
                    return;
                }
                // Once this is written as false, later loads return early at the check above, so
                // the report below is issued at most once per enabled setting.
                settings.SetValue("Raven.NicknameOverlay.Enabled", false);
                CybeBexDiagnostics.Report(
                    "gh_legacy_overlay_retired",
                    "Raven 1's nickname overlay was enabled; disabled it so labels are drawn once, by this plug-in. It may stay visible until the next Rhino start if Raven 1 loaded first.",
                    RavenLogLevel.Info);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A sender that is not a GH_Canvas is ignored. The args object is passed through untyped,
        /// and AddWidget decides which list receives the widgets.
        /// </summary>
        private static void OnWidgetListCreated(object sender, GH_CanvasWidgetListEventArgs args)
        {
            GH_Canvas canvas = sender as GH_Canvas;
            if (canvas != null)
            {
                EnsureWidget(canvas, args);
                EnsureArtist(canvas);
            }
        }

        /// <summary>
        /// A null canvas, or one that already has an artist, returns at once. Each remaining canvas
        /// gets exactly one artist instance.
        /// </summary>
        private static void EnsureArtist(GH_Canvas canvas)
        {
            // Checked before adding because the canvas-created and widget-list events can both
            // fire for one canvas.
            if (canvas == null || Artists.TryGetValue(canvas, out _)) return;
            var artist = new CybeBexCanvasArtist();
            try
            {
                // The table entry is added before the canvas registration. If AddTagArtist then
                // throws, the entry stays in place, so the artist is not attached again on later
                // signals.
                Artists.Add(canvas, artist); // ConditionalWeakTable add may fail on a duplicate signal
                canvas.AddTagArtist(artist);
            }
            catch { }
        }

        /// <summary>
        /// Each of the six widget types is checked on its own. A canvas that already has some of
        /// them receives only the missing ones, added in the order shown here.
        /// </summary>
        private static void EnsureWidget(GH_Canvas canvas, object widgetArg)
        {
            if (!Widgets.TryGetValue(canvas, out CybeBexWidget _))
            {
                var widget = new CybeBexWidget();
                // The widget is recorded before it is added. Because AddWidget swallows errors, a
                // failed add is still treated as done on later calls.
                Widgets.Add(canvas, widget);
                AddWidget(canvas, widgetArg, widget);
            }
            // Called on every pass; repeat hooking is left to TryHook.
            CybeBexTagsMenu.TryHook();

            if (!TagWidgets.TryGetValue(canvas, out CybeBexTagsWidget _))
            {
                var widget = new CybeBexTagsWidget();
                TagWidgets.Add(canvas, widget);
                AddWidget(canvas, widgetArg, widget);
            }

            if (!UtilitiesWidgets.TryGetValue(canvas, out CybeBexUtilitiesWidget _))
            {
                var widget = new CybeBexUtilitiesWidget();
                UtilitiesWidgets.Add(canvas, widget);
                AddWidget(canvas, widgetArg, widget);
            }
            if (!ZoneEditors.TryGetValue(canvas, out CybeBexZonesEditor _))
            {
                var widget = new CybeBexZonesEditor();
                ZoneEditors.Add(canvas, widget);
                AddWidget(canvas, widgetArg, widget);
            }
            if (!SearchWidgets.TryGetValue(canvas, out CybeBexSearchWidget _))
            {
                var widget = new CybeBexSearchWidget();
                SearchWidgets.Add(canvas, widget);
                AddWidget(canvas, widgetArg, widget);
            }
            if (!GroupCardWidgets.TryGetValue(canvas, out CybeBexGroupCardsWidget _))
            {
                // Only this widget takes the canvas in its constructor.
                var widget = new CybeBexGroupCardsWidget(canvas);
                GroupCardWidgets.Add(canvas, widget);
                AddWidget(canvas, widgetArg, widget);
            }
        }

        /// <summary>
        /// The event argument may be either list type; without either, the canvas's own widget list
        /// is used, and any add failure is ignored.
        /// </summary>
        private static void AddWidget(GH_Canvas canvas, object widgetArg, GH_Widget widget)
        {
            try
            {
                // Anything that is neither list type falls through to the canvas's own widget
                // list. That includes the event-args object from OnWidgetListCreated.
                if (widgetArg is List<IGH_Widget> iGhWidgets)
                {
                    iGhWidgets.Add(widget);
                    return;
                }
                if (widgetArg is List<GH_Widget> ghWidgets)
                {
                    ghWidgets.Add(widget);
                    return;
                }
                // When canvas.Widgets is null, the null-conditional skips the add and the widget
                // is silently not attached.
                canvas.Widgets?.Add(widget);
            }
            catch
            {
            }
        }
    }
}
