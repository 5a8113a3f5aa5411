/*
 * Places two checkable toggles, Raven Tags and Raven Group Cards, in the Display > Sunglasses
 * submenu of Grasshopper's main menu, and strips Raven's own rows from Canvas Widgets. TryHook
 * subscribes to the Display menu's opening event, and if that menu isn't reachable yet it retries
 * Attach on every Rhino idle until one succeeds. Each time Display opens, the Widgets rows are
 * pruned and the Sunglasses items are created or refreshed. Item check marks are re-read from
 * CybeBexTagsWidget.TagsVisible and CybeBexCanvasArtist.GroupCardsVisible on every open, and
 * clicks flip those values and redraw the active canvas.
 */
#nullable enable

using System;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Rhino;

namespace CybeBex.CanvasUI;

/// <summary>
/// Installs Raven Tags' toggle under Grasshopper's native Display menu and keeps Raven's own rows
/// out of Canvas Widgets.
/// </summary>
internal static class CybeBexTagsMenu
{
    private const string ItemName = "CybeBexTagsMenuItem";
    private const string CardsItemName = "CybeBexGroupCardsMenuItem";
    /// <summary>
    /// Set once the Display handler is attached, so later TryHook calls return before Attach could
    /// subscribe a second handler.
    /// </summary>
    private static bool _hooked;
    /// <summary>
    /// Keeps TryHook from adding OnIdle to RhinoApp.Idle more than once while a retry is pending.
    /// </summary>
    private static bool _idleWatching;
    /// <summary>
    /// These two flags each limit one diagnostic message to a single write per session, so idle
    /// retries and repeated menu opens don't flood the log.
    /// </summary>
    private static bool _loggedWaiting;
    private static bool _loggedNoSunglasses;

    /// <summary>True once the Tags toggle was actually hosted, FALSE if we fell back to a widget.</summary>
    public static bool Hosted { get; private set; }

    public static void TryHook()
    {
        // Attach runs before the idle check, so a TryHook call made while watching still gets one
        // immediate attempt.
        if (_hooked || Attach() || _idleWatching)
        {
            return;
        }

        _idleWatching = true;
        RhinoApp.Idle += OnIdle;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        if (!Attach())
        {
            return;
        }

        // Removed only after success; left subscribed, every later idle would call Attach again
        // and stack another Display handler.
        RhinoApp.Idle -= OnIdle;
        _idleWatching = false;
    }

    private static bool Attach()
    {
        try
        {
            // When MainMenuStrip is null, the editor's control tree is searched for the first
            // MenuStrip instead.
            MenuStrip? strip = Instances.DocumentEditor?.MainMenuStrip ?? FindMenuStrip(Instances.DocumentEditor);
            // Matching uses cleaned text and ignores case, so "&Display" and "DISPLAY" both match.
            ToolStripMenuItem? display = strip?.Items.OfType<ToolStripMenuItem>()
                .FirstOrDefault(i => string.Equals(Clean(i.Text), "Display", StringComparison.OrdinalIgnoreCase));

            if (display == null)
            {
                if (!_loggedWaiting)
                {
                    _loggedWaiting = true;
                    CybeBexDiagnostics.WriteLine("Raven Tags: Display menu not found yet; retrying on idle.");
                }

                return false;
            }

            // Subscription happens at most once, because both callers stop calling Attach after it
            // returns true.
            display.DropDownOpening += OnDisplayOpening;
            _hooked = true;
            CybeBexDiagnostics.WriteLine("Raven Tags: hooked the Display menu.");
            return true;
        }
        catch (Exception ex)
        {
            // The ribbon is built lazily, so retry on Rhino's idle loop until it exists.
            if (!_loggedWaiting)
            {
                _loggedWaiting = true;
                CybeBexDiagnostics.WriteLine($"Raven Tags: menu hook failed, retrying on idle: {ex.Message}");
            }

            return false;
        }
    }

    private static void OnDisplayOpening(object? sender, EventArgs e)
    {
        if (sender is not ToolStripMenuItem display)
        {
            return;
        }

        ToolStripMenuItem? canvasWidgets = display.DropDownItems.OfType<ToolStripMenuItem>()
            .FirstOrDefault(i => Clean(i.Text) == "Canvas Widgets");
        if (canvasWidgets != null)
        {
            // Grasshopper builds this submenu once; re-subscribe so every open trims a fresh list.
            canvasWidgets.DropDownOpening -= OnWidgetsOpening;
            canvasWidgets.DropDownOpening += OnWidgetsOpening;
            // Display opens before its submenu, so rows already in Canvas Widgets are pruned here
            // even before OnWidgetsOpening ever runs.
            PruneWidgetRows(canvasWidgets);
        }

        ToolStripMenuItem? sunglasses = display.DropDownItems.OfType<ToolStripMenuItem>()
            .FirstOrDefault(i => Clean(i.Text) == "Sunglasses");
        // Without Sunglasses, Hosted stays false and the menu names actually found are logged
        // once, to show what text was present.
        if (sunglasses == null)
        {
            if (!_loggedNoSunglasses)
            {
                _loggedNoSunglasses = true;
                CybeBexDiagnostics.WriteLine("Raven Tags: no Sunglasses submenu under Display; staying in Canvas Widgets. Found: "
                    + string.Join(", ", display.DropDownItems.OfType<ToolStripMenuItem>().Select(i => Clean(i.Text))));
            }

            return;
        }

        EnsureItem(sunglasses);
        // Remove-then-add leaves exactly one handler no matter how many times Display opens.
        sunglasses.DropDownOpening -= OnSunglassesOpening;
        sunglasses.DropDownOpening += OnSunglassesOpening;
        if (!Hosted)
        {
            Hosted = true;
            CybeBexDiagnostics.WriteLine("Raven Tags: toggle now lives under Display > Sunglasses.");
        }
    }

    private static void OnSunglassesOpening(object? sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem sunglasses)
        {
            EnsureItem(sunglasses);
        }
    }

    private static void OnWidgetsOpening(object? sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem widgets)
        {
            PruneWidgetRows(widgets);
        }
    }

    private static void PruneWidgetRows(ToolStripMenuItem widgets)
    {
        // ToList takes a snapshot, since removing from DropDownItems while enumerating it directly
        // would break the enumeration.
        foreach (ToolStripMenuItem item in widgets.DropDownItems.OfType<ToolStripMenuItem>().ToList())
        {
            string name = Clean(item.Text);
            // Names are compared exactly after Clean; any other row in the submenu is left alone.
            if (name == "Raven Utilities" || name == "Raven Zones Editor" || name == "Raven Tags" || name == "Raven Group Cards")
            {
                widgets.DropDownItems.Remove(item);
            }
        }
    }

    private static void EnsureItem(ToolStripMenuItem sunglasses)
    {
        // Lookup uses the control Name rather than the visible text, so each item is created once
        // and then reused.
        ToolStripMenuItem? item = sunglasses.DropDownItems.OfType<ToolStripMenuItem>()
            .FirstOrDefault(i => i.Name == ItemName);

        if (item == null)
        {
            item = new ToolStripMenuItem("Raven Tags", CybeBexIcon.Bitmap(24))
            {
                Name = ItemName,
                ToolTipText = "Show Raven's id · name labels above objects."
            };
            item.Click += OnToggle;
            sunglasses.DropDownItems.Add(item);
        }

        // Re-read on every open because tag visibility is stored per document, and the active
        // document may have changed since the last open.
        item.Checked = CybeBexTagsWidget.TagsVisible;

        ToolStripMenuItem? cards = sunglasses.DropDownItems.OfType<ToolStripMenuItem>()
            .FirstOrDefault(i => i.Name == CardsItemName);
        if (cards == null)
        {
            cards = new ToolStripMenuItem("Raven Group Cards", CybeBexIcon.Bitmap(24))
            {
                Name = CardsItemName,
                ToolTipText = "At overview zoom, show each group's name and description on a card."
            };
            cards.Click += OnToggleCards;
            sunglasses.DropDownItems.Add(cards);
        }

        cards.Checked = CybeBexCanvasArtist.GroupCardsVisible;
    }

    private static void OnToggle(object? sender, EventArgs e)
    {
        // The getter and setter both resolve the active canvas document, so the flip affects only
        // that definition's setting.
        CybeBexTagsWidget.TagsVisible = !CybeBexTagsWidget.TagsVisible;
        if (sender is ToolStripMenuItem item)
        {
            item.Checked = CybeBexTagsWidget.TagsVisible;
        }

        // Without a redraw, the labels would not appear or disappear until the canvas next
        // repaints.
        Instances.ActiveCanvas?.Refresh();
    }

    private static void OnToggleCards(object? sender, EventArgs e)
    {
        CybeBexCanvasArtist.GroupCardsVisible = !CybeBexCanvasArtist.GroupCardsVisible;
        if (sender is ToolStripMenuItem item)
        {
            item.Checked = CybeBexCanvasArtist.GroupCardsVisible;
        }

        Instances.ActiveCanvas?.Refresh();
    }

    /// <summary>
    /// Searches depth-first in Controls order and returns the first MenuStrip found, or null for a
    /// null root or a tree with none.
    /// </summary>
    private static MenuStrip? FindMenuStrip(Control? root)
    {
        if (root == null)
        {
            return null;
        }

        foreach (Control child in root.Controls)
        {
            if (child is MenuStrip strip)
            {
                return strip;
            }

            MenuStrip? nested = FindMenuStrip(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>Grasshopper names contain '&amp;' mnemonics and trailing markers; compare what a user reads.</summary>
    private static string Clean(string? text)
    {
        // For example, "&Display " becomes "Display"; null becomes an empty string.
        return (text ?? string.Empty).Replace("&", string.Empty).Trim();
    }
}
