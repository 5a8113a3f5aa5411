#nullable enable

using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Raven.Core.Services;

namespace CybeBex.CanvasUI;

/// <summary>
/// Shows each object's Raven id · name above it. A sunglasses toggle: click once to reveal where
/// everything is, again to put the canvas back the way it was.
///
/// Visibility is stored per document through RavenCanvasSettingsService, so each definition
/// remembers its own choice.
/// </summary>
public sealed class CybeBexTagsWidget : GH_Widget
{
    /// <summary>
    /// One shared icon bitmap for all instances instead of a new one on each Icon_24x24 read.
    /// </summary>
    private static readonly Bitmap MenuIcon = CybeBexIcon.Bitmap(24);
    /// <summary>
    /// Null until the first Render, so Contains reports false before any draw.
    /// </summary>
    private GH_Document? _document;

    /// <summary>
    /// Per-document visibility under the key "ui.tagsVisible"; the same key is used by the
    /// TagsVisible setter.
    /// </summary>
    internal static bool VisibleFor(GH_Document? document) =>
        RavenCanvasSettingsService.Visible(document, "ui.tagsVisible");

    /// <summary>
    /// Reads and writes follow whichever canvas is active, so the menu and widget list affect only
    /// that document.
    /// </summary>
    public static bool TagsVisible
    {
        get => VisibleFor(Instances.ActiveCanvas?.Document);
        set => RavenCanvasSettingsService.SetVisible(
            Instances.ActiveCanvas?.Document,
            "ui.tagsVisible",
            value);
    }

    public override string Name => "Raven Tags";

    public override string Description =>
        "Show Raven's id · name labels in this definition. Inherits user preferences until changed.";

    public override Bitmap Icon_24x24 => MenuIcon;

    public override bool Visible
    {
        get => TagsVisible;
        set => TagsVisible = value;
    }

    public override bool Contains(Point pt_control, PointF pt_canvas)
    {
        // Uses the rendered document, not the active canvas, so hit testing matches the labels
        // actually drawn.
        return VisibleFor(_document) && CybeBexCanvasArtist.TagAt(pt_canvas) is not null;
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Left clicks only, and none while labels are hidden, so hidden tags never swallow clicks.
        if (e.Button != MouseButtons.Left || !VisibleFor(sender.Document))
        {
            return GH_ObjectResponse.Ignore;
        }

        int? stableId = CybeBexCanvasArtist.TagAt(e.CanvasLocation);
        if (stableId == null)
        {
            return GH_ObjectResponse.Ignore;
        }

        // Clicking a label toggles that one tag; Handled stops the click reaching the object
        // underneath.
        CybeBexCanvasArtist.ToggleTag(stableId.Value);
        sender.Refresh();
        return GH_ObjectResponse.Handled;
    }

    /// <summary>
    /// The displays' active canvas may still be the previous document when this renders.
    /// Remember the canvas document so Contains/Mouse act on the one actually being drawn.
    /// </summary>
    public override void Render(GH_Canvas canvas)
    {
        _document = canvas.Document;
    }
}

public sealed class CybeBexUtilitiesWidget : GH_Widget
{
    private static readonly Bitmap MenuIcon = CybeBexIcon.Bitmap(24);

    /// <summary>
    /// Stored under its own key, so utilities and tags are toggled separately for each document.
    /// </summary>
    internal static bool VisibleFor(GH_Document? document) =>
        RavenCanvasSettingsService.Visible(document, "ui.utilitiesVisible");

    public static bool UtilitiesVisible
    {
        get => VisibleFor(Instances.ActiveCanvas?.Document);
        set => RavenCanvasSettingsService.SetVisible(
            Instances.ActiveCanvas?.Document,
            "ui.utilitiesVisible",
            value);
    }

    public override string Name => "Raven Utilities";

    public override string Description =>
        "Show Raven's canvas utilities: zones, door colors, and the editor buttons.";

    public override Bitmap Icon_24x24 => MenuIcon;

    public override bool Visible
    {
        get => UtilitiesVisible;
        set => UtilitiesVisible = value;
    }

    /// <summary>
    /// Never hit-tests and draws nothing; the widget only supplies a Canvas Widgets row bound to
    /// the per-document setting.
    /// </summary>
    public override bool Contains(Point pt_control, PointF pt_canvas) => false;

    public override void Render(GH_Canvas canvas)
    {
    }
}
