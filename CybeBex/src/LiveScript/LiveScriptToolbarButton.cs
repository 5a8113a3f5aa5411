using System.Reflection;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace CybeBex.LiveScript;

/// <summary>
/// A compact visible-bezel toolbar button.
/// </summary>
internal sealed class LiveScriptToolbarButton : Button
{
    internal LiveScriptToolbarButton(Image image, string toolTip, EventHandler<EventArgs> handler)
    {
        Image = image;
        ToolTip = toolTip;
        // Sets the minimum and current size together so the button keeps its 26 × 26 size.
        MinimumSize = Size = new Size(26, 26);
        // Called after Image and ToolTip are set and before Click is wired.
        Configure(this);
        Click += handler;
    }

    /// <summary>
    /// Eto's cross-platform API does not guarantee a bordered toolbar bezel.
    /// AppKit does; UIKit has no toolbar-button bezel concept, so iPadOS keeps
    /// native system-button behaviour.
    /// </summary>
    internal static void Configure(Button button)
    {
        // Exits silently on other platforms or when the handler exposes no native control.
        if (!FrameworkCompatibility.IsMacOS || button.Handler is not IControlObjectSource source)
            return;

        // Set by reflection because the property exists only on some handlers; a nullable enum
        // property is parsed against its underlying enum type.
        PropertyInfo? bezel = button.Handler.GetType().GetProperty("BezelStyle");
        if (bezel is not null)
            bezel.SetValue(button.Handler, Enum.Parse(Nullable.GetUnderlyingType(bezel.PropertyType) ?? bezel.PropertyType, "Recessed"));
        object nativeButton = source.ControlObject;
        // Each native property is optional; a missing one is skipped rather than failing.
        nativeButton.GetType().GetProperty("Bordered")?.SetValue(nativeButton, true);
        nativeButton.GetType().GetProperty("ShowsBorderOnlyWhileMouseInside")?.SetValue(nativeButton, true);
    }
}
