/*
 * Hosts a Rhino dock panel bound to one document by its runtime serial, with a toolbar row above a
 * web surface that shows and edits Live Script entries. Toolbar handlers call
 * RhinoLiveScriptOrchestrator to toggle pause, speed mode and overlays, or to run and bake, and
 * then call RefreshState. RefreshState reads orchestrator state back into the buttons, the web
 * surface and the status dot. Rhino drives the panel's lifetime through PanelShown, PanelHidden
 * and PanelClosing, which set _active and _closed and start or stop a timer that synchronises open
 * node scripts. Errors from handlers and the web surface are kept in _errorMessage, which outranks
 * every other status colour.
 */
namespace CybeBex.LiveScript;

using System;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

/// <summary>
/// Mode-driven Eto editor for compact Live Script source with native Rhino
/// pills, parameters and attached graph controls.
/// </summary>
[System.Runtime.InteropServices.Guid("f8138c35-378b-4f59-a529-323a84d93b61")]
public sealed class LiveScriptPanel : Eto.Forms.Panel, IPanel
{
    /// <summary>
    /// Status dot colours picked by ApplyState: Accent for queued, Healthy for current, Warning for
    /// paused, Danger for errors or failed nodes, Quiet for unevaluated or never run.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(0x3F, 0x5F, 0xAE, 0xFF);
    private static readonly Color Healthy = Color.FromArgb(0x38, 0x97, 0x70, 0xFF);
    private static readonly Color Warning = Color.FromArgb(0xDA, 0x91, 0x33, 0xFF);
    private static readonly Color Danger = Color.FromArgb(0xC7, 0x4F, 0x4A, 0xFF);
    private static readonly Color Quiet = Color.FromArgb(0x87, 0x8B, 0x91, 0xFF);
    /// <summary>
    /// Colour of the one-pixel rule drawn between the toolbar and the web surface.
    /// </summary>
    private static readonly Color ToolbarBorder = Color.FromArgb(0xCD, 0xCF, 0xD2, 0xFF);

    /// <summary>
    /// Only the serial is stored; Document() resolves it on each use and returns null once the
    /// document is gone, and every handler checks for that null before acting.
    /// </summary>
    private readonly uint _documentSerial;
    private readonly LiveScriptToolbarButton _pauseButton;
    private readonly LiveScriptToolbarButton _rerunButton;
    private readonly ToggleButton _speedButton;
    private readonly ToggleButton _controlsButton;
    private readonly ToggleButton _entriesButton;
    private readonly LiveScriptToolbarButton _overlaysButton;
    private readonly LiveScriptToolbarButton _bakeButton;
    /// <summary>
    /// Pause/play and speed icons are loaded once so that ApplyState and RefreshState can swap
    /// them; the overlay icon is instead reloaded on each refresh.
    /// </summary>
    private readonly Image _pauseIcon;
    private readonly Image _playIcon;
    private readonly Image _speedOffIcon;
    private readonly Image _speedOnIcon;
    private readonly Label _statusDot;
    private readonly LiveScriptWebSurface _webSurface;
    private readonly UITimer _refreshTimer;
    private readonly LiveScriptNodeEditor _nodeEditor;
    /// <summary>
    /// Starts at -1 because an entry count is never negative, so the first UpdateEntryCount call
    /// always writes the tooltip.
    /// </summary>
    private int _entryCount = -1;
    /// <summary>
    /// Null or empty means no panel error; when set, ApplyState paints the dot red with this text
    /// and skips all other states.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// Set once in PanelClosing and never cleared, so later show or refresh calls for this instance
    /// do nothing.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True only between PanelShown and PanelHidden; Refresh, OnDocumentChanged and VisiblePanel
    /// all require it.
    /// </summary>
    private bool _active;

    /// <summary>
    /// Stable panel identifier recorded in Rhino layouts.
    /// </summary>
    public static Guid PanelId
    {
        get
        {
            // Read from the Guid attribute on the class, so changing that attribute orphans panel
            // positions saved in existing layouts.
            return typeof(LiveScriptPanel).GUID;
        }
    }

    public LiveScriptPanel(RhinoDoc document)
        : base()
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // The node editor is keyed by the same serial, so both resolve the same document.
        _documentSerial = document.RuntimeSerialNumber;
        _nodeEditor = new LiveScriptNodeEditor(_documentSerial);
        // macOS gets a larger minimum size than other platforms.
        MinimumSize = FrameworkCompatibility.IsMacOS
            ? new Size(330, 520)
            : new Size(270, 180);
        Padding = Padding.Empty;
        BackgroundColor = SystemColors.Control;
        _statusDot = CreateGlyph(
            "●",
            Quiet,
            size: 9.0F,
            bold: true);
        _statusDot.Height = 26;
        _statusDot.ToolTip = "Not evaluated this session";
        _pauseIcon = LiveScriptToolbarIcons.Load(
            "CybeBex.Resources.LiveScriptPause.svg"
        );
        _playIcon = LiveScriptToolbarIcons.Load(
            "CybeBex.Resources.LiveScriptPlay.svg"
        );
        _pauseButton = new LiveScriptToolbarButton(
            _pauseIcon,
            "Pause automatic Live Scripts",
            OnPauseClick
        );
        _rerunButton = new LiveScriptToolbarButton(
            LiveScriptToolbarIcons.Load(
                "CybeBex.Resources.LiveScriptReload.svg"
            ),
            "Run all Live Scripts and reload controls",
            OnRerunClick
        );
        _speedOffIcon = LiveScriptToolbarIcons.Load(
            "CybeBex.Resources.LiveScriptSpeed.svg"
        );
        _speedOnIcon = LiveScriptToolbarIcons.Load(
            "CybeBex.Resources.LiveScriptSpeedOn.svg"
        );
        _speedButton = CreatePillControl(
            _speedOffIcon,
            "Enable Speed Mode (display-only output)",
            OnSpeedClick
        );
        // The surface calls back into the node editor to edit a node and into DeleteEntry to
        // remove a stored entry.
        _webSurface = new LiveScriptWebSurface(
            document,
            _nodeEditor.EditNode,
            DeleteEntry,
            false
        );
        _controlsButton = CreatePillControl(
            LiveScriptToolbarIcons.Load(
                "CybeBex.Resources.HorizontalSliders.svg"
            ),
            "Show parameter controls",
            OnControlsClick
        );
        // Controls mode starts checked; after that, SetWorkspaceMode keeps exactly one of the two
        // mode pills checked.
        _controlsButton.Checked = true;
        _entriesButton = CreatePillControl(
            LiveScriptToolbarIcons.Load(
                "CybeBex.Resources.LiveScriptEntries.svg"
            ),
            "Show scripts, parameters and interface entries",
            OnEntriesClick
        );
        _overlaysButton = new LiveScriptToolbarButton(
            LiveScriptToolbarIcons.Load(
                "CybeBex.Resources.LiveScriptEye.svg"
            ),
            "Hide parameter overlays",
            OnOverlaysClick
        );
        _bakeButton = new LiveScriptToolbarButton(
            LiveScriptToolbarIcons.Load(
                "CybeBex.Resources.LiveScriptBake.svg"
            ),
            "Bake connected graphs or the entire document",
            OnBakeClick
        );
        // Surface errors are routed through OnSurfaceErrorChanged so they share the panel's status
        // dot.
        _webSurface.ErrorChanged += OnSurfaceErrorChanged;

        Panel toolbar = new Panel();
        toolbar.Padding = new Padding(7, 2);
        toolbar.BackgroundColor = SystemColors.Control;
        // The empty scaling cell takes the spare width, which keeps the four mode and action
        // buttons on the left and pushes the dot and run controls to the right.
        toolbar.Content = new TableLayout
        {
            Spacing = new Size(1, 0),
            Rows =
            {
                new TableRow(
                    _controlsButton,
                    _entriesButton,
                    _overlaysButton,
                    _bakeButton,
                    new TableCell(new Panel(), scaleWidth: true),
                    _statusDot,
                    _rerunButton,
                    _speedButton,
                    _pauseButton
                )
            }
        };

        // Three rows: the toolbar, a one-pixel border, and the web surface, which takes all
        // remaining height.
        Content = new TableLayout
        {
            Padding = Padding.Empty,
            Spacing = Size.Empty,
            Rows =
            {
                toolbar,
                new Panel
                {
                    Height = 1,
                    BackgroundColor = ToolbarBorder
                },
                new TableRow(new TableCell(_webSurface, scaleWidth: true))
                {
                    ScaleHeight = true
                }
            }
        };

        // The timer is created stopped; PanelShown starts it and it ticks every 0.35 seconds while
        // the panel is shown.
        _refreshTimer = new UITimer
        {
            Interval = 0.35
        };
        _refreshTimer.Elapsed += OnRefreshElapsed;
        // A static event holds a reference to this panel until PanelClosing removes the handler.
        RhinoLiveScriptOrchestrator.DocumentChanged += OnDocumentChanged;
    }

    /// <summary>
    /// Tries three placements in order: the dock bar holding the given panel id, a sibling tab of
    /// Object Properties, and then Rhino's default placement. Failures in the first two are
    /// swallowed so that the fallback still runs.
    /// </summary>
    public static void Open(RhinoDoc document)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        try
        {
            Guid rightDock = Panels.PanelDockBar(
                new Guid("d3c4a392-88de-4c4f-88a4-ba5636ef7f38")
            );
            // An empty id means the reference panel is not docked anywhere, so the code falls
            // through to the next option.
            if (rightDock != Guid.Empty)
            {
                Panels.OpenPanel(rightDock, PanelId, true);
                return;
            }
        }
        catch
        {
        }

        // The sibling placement is used only off macOS and only when Object Properties is visible;
        // a false return also falls through.
        if (!FrameworkCompatibility.IsMacOS &&
            Panels.IsPanelVisible(PanelIds.ObjectProperties))
        {
            try
            {
                if (Panels.OpenPanelAsSibling(
                    PanelId,
                    PanelIds.ObjectProperties,
                    true))
                {
                    return;
                }
            }
            catch
            {
            }
        }

        Panels.OpenPanel(PanelId, true);
    }

    internal static void ReplaceSourceForAutomation(
        RhinoDoc document,
        string source)
    {
        // Throws through VisiblePanel when the panel is not shown for this document.
        VisiblePanel(document)._webSurface.ReplaceSourceForAutomation(source);
    }

    /// <summary>
    /// Writes a PNG of the visible panel's page to a new file at path.
    /// </summary>
    internal static void CaptureScreenshot(
        RhinoDoc document,
        string path)
    {
        VisiblePanel(document)._webSurface.CaptureVisualVerification(path);
    }

    private static LiveScriptPanel VisiblePanel(RhinoDoc document)
    {
        // Automation needs the panel visible and active for this document, since source
        // replacement and capture go through the live web surface.
        if (!Panels.IsPanelVisible(PanelId))
        {
            throw new InvalidOperationException(
                "Live Script is closed; open the panel before capturing it."
            );
        }

        // A panel instance can exist for the document while hidden or closed, so both flags are
        // checked as well as visibility.
        LiveScriptPanel? panel = Panels.GetPanel<LiveScriptPanel>(document);
        if (panel == null || !panel._active || panel._closed)
        {
            throw new InvalidOperationException(
                "Live Script is not visible for this Rhino document."
            );
        }

        return panel;
    }

    /// <summary>
    /// Refreshes the document's panel when it is shown; a hidden or closed panel catches up when it
    /// is shown again.
    /// </summary>
    internal static void Refresh(RhinoDoc document)
    {
        // A hidden panel is skipped here; PanelShown refreshes with forceReload when the panel
        // next appears.
        LiveScriptPanel? panel = Panels.GetPanel<LiveScriptPanel>(document);
        if (panel != null && panel._active && !panel._closed)
        {
            panel.RefreshState(forceReload: false);
        }
    }

    /// <summary>
    /// Migrates the document, opens the panel and refreshes it with a forced reload. RefreshState
    /// turns exceptions into _errorMessage instead of throwing, so the error is read back
    /// afterwards and rethrown. ClearError runs first so a stale message cannot fail this run, and
    /// the method returns silently if no panel instance exists.
    /// </summary>
    internal static void RunNowForAutomation(RhinoDoc document)
    {
        LiveScriptDocument.Migrate(document);
        Open(document);
        LiveScriptPanel? panel = Panels.GetPanel<LiveScriptPanel>(document);
        if (panel == null)
        {
            return;
        }

        panel.ClearError();
        panel.RefreshState(forceReload: true);
        string? error = panel._errorMessage;
        if (!string.IsNullOrWhiteSpace(error))
        {
            throw new InvalidOperationException("Live Script failed:\n" + error);
        }
    }

    /// <inheritdoc />
    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        // Rhino can report shows for other documents; only this panel's document, before closing,
        // activates it.
        if (_closed || documentSerialNumber != _documentSerial)
        {
            return;
        }

        _active = true;
        RefreshState(forceReload: true);
        _refreshTimer.Start();
    }

    /// <inheritdoc />
    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
        // No serial check here, so any hide deactivates the panel and stops the timer. A failure
        // while cancelling an owned edit is shown on the dot and not thrown.
        _active = false;
        _refreshTimer.Stop();
        try
        {
            _webSurface.CancelOwnedEdit();
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    /// <inheritdoc />
    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
        // Guards against a second call; the cleanup below runs once.
        if (_closed)
        {
            return;
        }

        _closed = true;
        // Unsubscribe before disposing the timer and shutting down the surface, so a late
        // DocumentChanged cannot reach the surface after its shutdown.
        RhinoLiveScriptOrchestrator.DocumentChanged -= OnDocumentChanged;
        _refreshTimer.Stop();
        _refreshTimer.Elapsed -= OnRefreshElapsed;
        _refreshTimer.Dispose();
        _webSurface.Shutdown();
    }

    private static ToggleButton CreatePillControl(
        Image icon,
        string tooltip,
        EventHandler<EventArgs> handler)
    {
        // A ToggleButton is used so its Checked state can show the current mode or speed setting.
        ToggleButton button = new ToggleButton
        {
            Image = icon,
            ToolTip = tooltip,
            Size = new Size(26, 26),
            MinimumSize = new Size(26, 26)
        };
        LiveScriptToolbarButton.Configure(button);
        button.Click += handler;
        return button;
    }

    private static Label CreateGlyph(
        string text,
        Color color,
        float size,
        bool bold = false)
    {
        return new Label
        {
            Text = text,
            Font = new Font(
                bold ? SystemFont.Bold : SystemFont.Default,
                size,
                FontDecoration.None
            ),
            TextColor = color,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Runs on every timer tick while the panel is shown, synchronising open node scripts with the
    /// document; failures go to the status dot.
    /// </summary>
    private void OnRefreshElapsed(object? sender, EventArgs e)
    {
        RhinoDoc? document = Document();
        if (document == null)
        {
            return;
        }

        try
        {
            _nodeEditor.SynchronizeOpenNodeScripts(document);
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    private void OnDocumentChanged(RhinoDoc document)
    {
        // The orchestrator raises this for any document, so events from other documents and events
        // while hidden or closed are ignored.
        if (!_active || _closed || document.RuntimeSerialNumber != _documentSerial)
        {
            return;
        }

        RefreshState(forceReload: false);
    }

    private void OnControlsClick(object? sender, EventArgs e)
    {
        SetWorkspaceMode(false);
    }

    private void OnEntriesClick(object? sender, EventArgs e)
    {
        SetWorkspaceMode(true);
    }

    /// <summary>
    /// Clicking a toggle flips its own Checked state, so both pills are reassigned here; this also
    /// re-checks the active pill when it is clicked a second time.
    /// </summary>
    private void SetWorkspaceMode(bool entries)
    {
        _controlsButton.Checked = !entries;
        _entriesButton.Checked = entries;
        _webSurface.ShowEntries(entries);
    }

    private RhinoDoc? Document()
    {
        return RhinoDoc.FromRuntimeSerialNumber(_documentSerial);
    }

    private void OnPauseClick(object? sender, EventArgs e)
    {
        RhinoDoc? document = Document();
        if (document == null)
        {
            return;
        }

        try
        {
            // Writes the negation of the current paused flag, so each click flips pause on or off.
            RhinoLiveScriptOrchestrator.SetPaused(
                document,
                !RhinoLiveScriptOrchestrator.IsPaused(document)
            );
            // An earlier error would outrank the paused colour in ApplyState, so it is cleared
            // before refreshing.
            ClearError();
            RefreshState(forceReload: false);
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    private void OnSpeedClick(object? sender, EventArgs e)
    {
        RhinoDoc? document = Document();
        if (document == null)
        {
            return;
        }

        try
        {
            // The click has already toggled the button, so its new Checked value is the requested
            // mode.
            RhinoLiveScriptOrchestrator.SetSpeedMode(
                document,
                _speedButton.Checked == true
            );
            ClearError();
            RefreshState(forceReload: false);
        }
        catch (Exception exception)
        {
            // On failure the button is reset from the orchestrator so that it does not show a mode
            // that is not in effect.
            _speedButton.Checked =
                RhinoLiveScriptOrchestrator.IsSpeedMode(document);
            ShowError(exception.Message);
        }
    }

    private void OnOverlaysClick(object? sender, EventArgs e)
    {
        RhinoDoc? document = Document();
        if (document == null)
        {
            return;
        }

        try
        {
            // Same flip pattern as pause, but an earlier error is kept rather than cleared.
            RhinoLiveScriptOrchestrator.SetParameterOverlaysEnabled(
                document,
                !RhinoLiveScriptOrchestrator.AreParameterOverlaysEnabled(
                    document
                )
            );
            RefreshState(forceReload: false);
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    private void OnBakeClick(object? sender, EventArgs e)
    {
        RhinoDoc? document = Document();
        if (document == null)
        {
            return;
        }

        // The selection item is enabled only when some selected object is a Live Script preview or
        // carries at least one attachment; lights and grips are excluded from the selection.
        bool hasSelection = document.Objects.GetSelectedObjects(
            false,
            false
        ).Any(
            candidate => LiveScriptPreviewObjects.IsPreview(candidate) ||
                LiveScriptStore.GetAttachments(candidate).Count > 0
        );

        // A new menu is built on each click, so item state matches the selection at that moment.
        ContextMenu menu = new ContextMenu();
        ButtonMenuItem selected = new ButtonMenuItem
        {
            Text = "Bake connected graphs from selection…",
            Enabled = hasSelection
        };
        selected.Click += (menuSender, menuEvent) =>
            PerformDocumentAction(LiveScriptBakeDialog.ConfirmSelected);
        menu.Items.Add(selected);
        menu.Items.Add(new SeparatorMenuItem());
        ButtonMenuItem all = new ButtonMenuItem
        {
            Text = "Bake entire document…"
        };
        all.Click += (menuSender, menuEvent) =>
            PerformDocumentAction(LiveScriptBakeDialog.ConfirmAll);
        menu.Items.Add(all);
        // Disposed on close because each click creates its own menu.
        menu.Closed += (menuSender, menuEvent) => menu.Dispose();
        // Opens just below the button, aligned with its left edge.
        menu.Show(_bakeButton, new PointF(
            0,
            _bakeButton.Height
        ));
    }

    /// <summary>
    /// Runs a bake confirmation against the live document. The error is cleared only when the
    /// action returns true, but the panel always reloads with forceReload so baked changes appear.
    /// Exceptions are shown, not thrown.
    /// </summary>
    private void PerformDocumentAction(Func<RhinoDoc, bool> action)
    {
        RhinoDoc? document = Document();
        if (document == null)
        {
            return;
        }

        try
        {
            if (action(document))
            {
                ClearError();
            }
            RefreshState(forceReload: true);
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// async void event handler: every exception is caught inside, because one escaping here would
    /// be raised on the synchronization context instead of reaching a caller.
    /// </summary>
    private async void OnRerunClick(object? sender, EventArgs e)
    {
        RhinoDoc? document = Document();
        if (document == null)
        {
            return;
        }

        // Disabled for the duration of the run; the refresh in finally re-enables it unless the
        // orchestrator still reports a pending run.
        _rerunButton.Enabled = false;
        ClearError();

        try
        {
            // Synchronises open node scripts before the run, as the timer does, so the run uses
            // the current editor contents.
            _nodeEditor.SynchronizeOpenNodeScripts(document);
            await RhinoLiveScriptOrchestrator.RunNowAsync(document, null)
                .ConfigureAwait(true);
            RhinoApp.InvokeOnUiThread(new Action(delegate
            {
                _webSurface.Load(document);
            }));
        }
        catch (Exception exception)
        {
            RhinoApp.InvokeOnUiThread(new Action(delegate
            {
                ShowError(exception.Message);
            }));
        }
        finally
        {
            // Runs after success or failure, so the toolbar and dot always reflect the state after
            // the run.
            RhinoApp.InvokeOnUiThread(new Action(delegate
            {
                RefreshState(forceReload: false);
            }));
        }
    }

    /// <summary>
    /// Rebuilds every toolbar state from the orchestrator. forceReload is true only for show, bake
    /// and automation runs; frequent change-driven refreshes pass false.
    /// </summary>
    private void RefreshState(bool forceReload)
    {
        RhinoDoc? document = Document();
        if (document == null)
        {
            // With the document gone, every later tick would also find nothing, so the timer is
            // stopped.
            _refreshTimer.Stop();
            return;
        }

        try
        {
            bool speedMode = RhinoLiveScriptOrchestrator.IsSpeedMode(document);
            _speedButton.Checked = speedMode;
            _speedButton.Image = speedMode ? _speedOnIcon : _speedOffIcon;
            _speedButton.ToolTip = speedMode
                ? "Disable Speed Mode and publish native Rhino objects"
                : "Enable Speed Mode (display-only output)";
            bool overlaysEnabled =
                RhinoLiveScriptOrchestrator.AreParameterOverlaysEnabled(
                    document
                );
            _overlaysButton.Image = LiveScriptToolbarIcons.Load(
                overlaysEnabled
                    ? "CybeBex.Resources.LiveScriptEye.svg"
                    : "CybeBex.Resources.LiveScriptEyeOff.svg"
            );
            _overlaysButton.ToolTip = overlaysEnabled
                ? "Hide parameter overlays"
                : "Show parameter overlays";
            // Bake is always re-enabled here; the bake menu itself decides which item is usable.
            _bakeButton.Enabled = true;
            UpdateEntryCount(document);
            _webSurface.Load(document, forceReload);
            LiveScriptViewState viewState =
                RhinoLiveScriptOrchestrator.GetViewState(document);
            // Rerun stays disabled while a recompute is queued.
            _rerunButton.Enabled = !viewState.Pending;
            ApplyState(
                viewState.Paused,
                viewState.Pending,
                viewState.Run,
                viewState.Graph.Diagnostics.Count
            );
        }
        catch (Exception exception)
        {
            // Any failure while reading state paints the dot red, even though ShowError also sets
            // the colour.
            _statusDot.TextColor = Danger;
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Counts the keys in the document's Live Scripts string section and rewrites the tooltip only
    /// when the count changes; for example, three entries give a tooltip ending "(3)".
    /// </summary>
    private void UpdateEntryCount(RhinoDoc document)
    {
        int count = document.Strings.GetEntryNames(
            "Raven.LiveScripts"
        ).Length;
        if (count == _entryCount)
        {
            return;
        }

        _entryCount = count;
        _entriesButton.ToolTip = "Show scripts, parameters and interface entries (" +
            count.ToString(CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// Deletes a stored entry inside one undo record. A parameter key also deletes its UI
    /// companion; for example, "parameter:width" also removes "parameter-ui:width". A node key
    /// whose suffix parses as a hyphenated GUID also drops that node from the node editor.
    /// </summary>
    private void DeleteEntry(RhinoDoc document, string entryKey)
    {
        uint record = document.BeginUndoRecord("Remove Raven Live Script entry");
        try
        {
            document.Strings.Delete(
                "Raven.LiveScripts",
                entryKey
            );
            if (entryKey.StartsWith("parameter:", StringComparison.Ordinal) &&
                !entryKey.StartsWith("parameter-ui:", StringComparison.Ordinal))
            {
                string parameterName = entryKey.Substring("parameter:".Length);
                document.Strings.Delete(
                    "Raven.LiveScripts",
                    "parameter-ui:" + parameterName
                );
            }
        }
        finally
        {
            // A zero record means no undo record was opened, so there is nothing to end.
            if (record != 0)
            {
                document.EndUndoRecord(record);
            }
        }

        // Runs after the undo record closes; a suffix that fails the "D" GUID parse leaves the
        // node editor untouched.
        if (entryKey.StartsWith("node:", StringComparison.Ordinal) &&
            Guid.TryParseExact(
                entryKey.Substring("node:".Length),
                "D",
                out Guid removedNode))
        {
            _nodeEditor.ForgetOpenNodeScript(removedNode);
        }
        ClearError();
    }

    /// <summary>
    /// Picks the status dot by priority: panel error, paused, queued, graph diagnostics, failed or
    /// blocked nodes, unevaluated nodes, a completed run, then no run at all. The first match
    /// wins, so a paused document shows amber even if its last run failed.
    /// </summary>
    private void ApplyState(
        bool paused,
        bool pending,
        LiveScriptRunEvidence? run,
        int diagnostics)
    {
        // While paused the button shows the play icon, because clicking it resumes.
        _pauseButton.Image = paused ? _playIcon : _pauseIcon;
        _pauseButton.ToolTip = paused
            ? "Resume automatic Live Scripts"
            : "Pause automatic Live Scripts";

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            _statusDot.TextColor = Danger;
            _statusDot.ToolTip = _errorMessage;
            return;
        }
        if (paused)
        {
            _statusDot.TextColor = Warning;
            _statusDot.ToolTip = "Paused; changes retained";
            return;
        }
        if (pending)
        {
            _statusDot.TextColor = Accent;
            _statusDot.ToolTip = "Queued for recompute";
            return;
        }
        if (diagnostics > 0)
        {
            _statusDot.TextColor = Danger;
            _statusDot.ToolTip = "Needs attention";
            return;
        }
        // Only failed or blocked nodes reach here; for example, a run with one Blocked node and no
        // diagnostics shows red with "Needs attention".
        if (run != null &&
            run.Nodes.Any(
                node => node.State == LiveScriptNodeState.Failed ||
                    node.State == LiveScriptNodeState.Blocked
            ))
        {
            _statusDot.TextColor = Danger;
            _statusDot.ToolTip = "Needs attention";
            return;
        }
        // Dirty or deferred nodes mean parts of the graph have not been evaluated yet.
        if (run != null && run.Nodes.Any(
            node => node.State == LiveScriptNodeState.Dirty ||
                node.State == LiveScriptNodeState.Deferred
        ))
        {
            _statusDot.TextColor = Quiet;
            _statusDot.ToolTip = "Some scripts have not been evaluated";
            return;
        }
        if (run != null)
        {
            _statusDot.TextColor = Healthy;
            _statusDot.ToolTip = "Current";
            return;
        }

        // No run evidence exists yet for this session.
        _statusDot.TextColor = Quiet;
        _statusDot.ToolTip = "Not evaluated this session";
    }

    private void ClearError()
    {
        // Only clears the field; the dot keeps its colour until the next ApplyState.
        _errorMessage = null;
    }

    /// <summary>
    /// Logs only when the message differs from both the panel's current error and the surface's own
    /// error, so a repeated timer failure or a message forwarded from the surface is not logged
    /// twice. The message is still stored and painted each time.
    /// </summary>
    private void ShowError(string message)
    {
        if (_errorMessage != message &&
            _webSurface.ErrorMessage != message)
        {
            new LiveScriptLog(_documentSerial).Report(
                "live_script_panel_failed",
                RavenLogLevel.Error,
                null,
                ("error", message)
            );
        }
        _errorMessage = message;
        _statusDot.TextColor = Danger;
        _statusDot.ToolTip = message;
    }

    private void OnSurfaceErrorChanged(string? message)
    {
        // Null means the surface cleared its error, which also clears any panel error; the dot
        // updates on the next refresh.
        if (message == null)
        {
            ClearError();
            return;
        }
        ShowError(message);
    }
}
