using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace CybeBex.LiveScript;

/// <summary>
/// Asks before a bake. Each entry point plans first, so a selection with nothing to bake throws
/// before anything is shown. A confirmed plan is baked and true returned; a declined one changes
/// nothing and returns false.
/// </summary>
internal sealed class LiveScriptBakeDialog : Dialog<bool>
{
    internal static bool ConfirmSelected(RhinoDoc document) =>
        Confirm(document, LiveScriptBaker.PlanSelected(document));

    internal static bool ConfirmAll(RhinoDoc document) =>
        Confirm(document, LiveScriptBaker.PlanAll(document));

    internal static bool ConfirmSelectedOutputs(RhinoDoc document) =>
        Confirm(document, LiveScriptBaker.PlanSelectedOutputs(document));

    /// <summary>
    /// The bake runs as the session's definition update, which keeps the bake's own object events
    /// quiet and reloads the definitions and previews afterwards.
    /// </summary>
    private static bool Confirm(RhinoDoc document, LiveScriptBakePlan plan)
    {
        if (!new LiveScriptBakeDialog(plan).ShowModal(RhinoEtoApp.MainWindowForDocument(document))) return false;
        RhinoLiveScriptOrchestrator.Publish(document, () => LiveScriptBaker.Bake(document, plan));
        return true;
    }

    private static string Describe(LiveScriptBakePlan plan) => plan.Mode switch
    {
        LiveScriptBakeMode.Outputs =>
            $"Freeze {plan.ObjectIds.Count} output object(s) of {plan.NodeIds.Count} Live Script node(s) as ordinary Rhino geometry? The graph stays live.",
        LiveScriptBakeMode.ConnectedGraphs =>
            $"Bake {plan.NodeIds.Count} connected Live Script node(s)? {plan.ObjectIds.Count} object(s) keep their current geometry as ordinary Rhino objects, and {plan.EntryKeys.Count} Live Script entries are removed.",
        _ =>
            $"Bake every Live Script in this document? {plan.ObjectIds.Count} object(s) keep their current geometry as ordinary Rhino objects, and all {plan.EntryKeys.Count} Live Script entries are removed.",
    };

    private LiveScriptBakeDialog(LiveScriptBakePlan plan)
    {
        Title = "Bake Live Scripts";
        Resizable = false;
        var bake = new Button { Text = "Bake" };
        bake.Click += (_, _) => Close(true);
        var cancel = new Button { Text = "Cancel" };
        cancel.Click += (_, _) => Close(false);
        DefaultButton = bake;
        AbortButton = cancel;
        Content = new TableLayout
        {
            Padding = new Padding(12),
            Spacing = new Size(8, 12),
            Rows =
            {
                new Label { Text = Describe(plan), Wrap = WrapMode.Word, Width = 360 },
                new TableLayout(new TableRow(new TableCell(null, true), bake, cancel)) { Spacing = new Size(8, 0) },
            },
        };
    }
}
