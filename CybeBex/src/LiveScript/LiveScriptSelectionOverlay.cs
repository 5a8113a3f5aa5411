/*
 * Shows a small floating panel over the top-left of the active Rhino viewport whenever the current
 * selection involves Live Script nodes with required parameters that the view state has sources
 * for. After Initialize, the static class reacts to orchestrator document changes, active-document
 * switches and document closes. It keeps one shared window tied to one document's runtime serial,
 * and disposes and recreates it when another document needs it. The nested window hosts a web
 * surface and a bake button, and a UI timer re-places it every 0.35 seconds while shown. Hide
 * stops the timer, cancels edits and detaches native hooks, while Dispose tears everything down
 * permanently.
 */
using System.Text.Json;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace CybeBex.LiveScript;

internal static class LiveScriptSelectionOverlay
{
    /// <summary>
    /// Serials of documents where the overlay is switched off; a serial that is absent means
    /// enabled, so every document starts enabled.
    /// </summary>
    private static readonly HashSet<uint> DisabledDocuments = new();
    /// <summary>
    /// The single overlay window, or null; it only ever serves the document whose serial it stores.
    /// </summary>
    private static SelectionOverlayWindow _window;
    /// <summary>
    /// Guards against subscribing the event handlers twice and against unsubscribing when nothing
    /// was subscribed.
    /// </summary>
    private static bool _initialized;

    internal static bool IsEnabled(RhinoDoc document)
    {
        return !DisabledDocuments.Contains(document.RuntimeSerialNumber);
    }

    /// <summary>
    /// Updates the opt-out set, hides the window only if it belongs to this document, then nudges
    /// the document's view.
    /// </summary>
    internal static void SetEnabled(RhinoDoc document, bool enabled)
    {
        if (enabled)
            DisabledDocuments.Remove(document.RuntimeSerialNumber);
        else
            DisabledDocuments.Add(document.RuntimeSerialNumber);

        if (!enabled && _window?.DocumentSerial == document.RuntimeSerialNumber)
            _window.Hide();
        RhinoLiveScriptOrchestrator.NudgeView(document);
    }

    internal static void Initialize()
    {
        if (_initialized)
            return;
        _initialized = true;
        RhinoLiveScriptOrchestrator.DocumentChanged += Refresh;
        RhinoDoc.ActiveDocumentChanged += ActiveDocumentChanged;
        RhinoDoc.CloseDocument += CloseDocument;
    }

    internal static void Deinitialize()
    {
        if (!_initialized)
            return;
        _initialized = false;
        RhinoLiveScriptOrchestrator.DocumentChanged -= Refresh;
        RhinoDoc.ActiveDocumentChanged -= ActiveDocumentChanged;
        RhinoDoc.CloseDocument -= CloseDocument;
        // Teardown also clears every opt-out, so a later Initialize starts with all documents
        // enabled again.
        _window?.Dispose();
        _window = null;
        DisabledDocuments.Clear();
    }

    private static void ActiveDocumentChanged(object sender, DocumentEventArgs e)
    {
        // Any open window belongs to the document that just lost focus, so it is hidden before the
        // new active document is nudged.
        _window?.Hide();
        if (e.Document != null)
            RhinoLiveScriptOrchestrator.NudgeView(e.Document);
    }

    private static void CloseDocument(object sender, DocumentEventArgs e)
    {
        // Pruning the serial keeps the opt-out set from holding closed documents; the window is
        // disposed only when it served the closing document.
        DisabledDocuments.Remove(e.DocumentSerialNumber);
        if (_window?.DocumentSerial != e.DocumentSerialNumber)
            return;
        _window.Dispose();
        _window = null;
    }

    private static void Refresh(RhinoDoc document)
    {
        // Any failure while refreshing is reported as a warning and hides the window instead of
        // escaping into the orchestrator's event.
        try
        {
            RefreshDocument(document);
        }
        catch (Exception exception)
        {
            _window?.Hide();
            CybeBexDiagnostics.Report(
                "live_script_selection_overlay_failed",
                exception.Message,
                RavenLogLevel.Warn,
                exception);
        }
    }

    private static void RefreshDocument(RhinoDoc document)
    {
        // Only the active document drives the overlay; changes raised for background documents are
        // ignored.
        if (RhinoDoc.ActiveDoc?.RuntimeSerialNumber != document.RuntimeSerialNumber)
            return;
        if (!IsEnabled(document))
        {
            if (_window?.DocumentSerial == document.RuntimeSerialNumber)
                _window.Hide();
            return;
        }

        // Each selected object contributes either the node of its preview key or its attached node
        // IDs; Distinct collapses repeats, so two previews from one node give one ID.
        var selected = document.Objects.GetSelectedObjects(false, false)
            .SelectMany(SelectionNodeIds)
            .Distinct()
            .ToArray();
        if (selected.Length == 0)
        {
            _window?.Hide();
            return;
        }

        var state = RhinoLiveScriptOrchestrator.GetViewState(document);
        // Required parameters are kept only when the view state has a source for them; if none
        // survive, there is nothing to edit and the window hides.
        var required = state.Graph.RequiredParameters(selected)
            .Where(state.Sources.ContainsKey)
            .ToArray();
        if (required.Length == 0)
        {
            _window?.Hide();
            return;
        }

        // Recreate the window for a different document rather than persisting
        // one window across document replacement.
        if (_window == null || _window.DocumentSerial != document.RuntimeSerialNumber)
        {
            _window?.Dispose();
            _window = new SelectionOverlayWindow(document);
        }

        _window.Show(document, required);
    }

    private static IEnumerable<Guid> SelectionNodeIds(Rhino.DocObjects.RhinoObject rhinoObject)
    {
        // A preview object maps to the single node that produced it; any other object falls back
        // to its stored attachment list, which may be empty.
        return LiveScriptPreviewObjects.TryGetKey(rhinoObject, out var key)
            ? new[] { key.NodeId }
            : LiveScriptStore.GetAttachments(rhinoObject);
    }

    private sealed class SelectionOverlayWindow : IDisposable
    {
        /// <summary>
        /// Client-area sizes in pixels: Width caps the width, MaximumHeight and MinimumHeight bound
        /// the height, ToolbarHeight is the bake row, and Inset offsets the panel from the viewport
        /// corner.
        /// </summary>
        private const int Width = 280;
        private const int MaximumHeight = 420;
        private const int InitialHeight = 120;
        private const int MinimumHeight = 32;
        private const int ToolbarHeight = 30;
        private const int Inset = 14;

        private readonly LiveScriptWebSurface _surface;
        private readonly LiveScriptToolbarButton _bakeButton;
        private readonly Form _form;
        private readonly UITimer _timer;
        private readonly OverlayFirstMouse _firstMouse = new OverlayFirstMouse();
        private IReadOnlyCollection<string> _sourceNames = Array.Empty<string>();
        /// <summary>
        /// Last content height reported by the web surface; 90 is used until the first report
        /// arrives.
        /// </summary>
        private int _contentHeight = 90;
        private bool _disposed;

        internal SelectionOverlayWindow(RhinoDoc document)
        {
            DocumentSerial = document.RuntimeSerialNumber;
            _surface = new LiveScriptWebSurface(document, (_, __) => { }, (_, __) => { }, true);
            _surface.ContentSizeChanged += ContentSizeChanged;
            _bakeButton = new LiveScriptToolbarButton(
                LiveScriptToolbarIcons.Load("CybeBex.Resources.LiveScriptBake.svg"),
                "Bake selected output groups: freeze this geometry and keep the graph live",
                Bake);

            var toolbar = new Panel();
            NativeTransparency.Apply(toolbar);
            var toolbarLayout = new TableLayout { Height = ToolbarHeight };
            toolbarLayout.Rows.Add(new TableRow(
                new TableCell(_bakeButton),
                new TableCell(toolbar, true)));
            NativeTransparency.Apply(toolbarLayout);

            var layout = new TableLayout { Spacing = new Size(0, 2) };
            layout.Rows.Add(new TableRow(new TableCell(toolbarLayout, true)));
            layout.Rows.Add(new TableRow(new TableCell(_surface, true)) { ScaleHeight = true });
            NativeTransparency.Apply(layout);
            _form = new Form
            {
                Title = "Raven Live Script controls",
                // WebView2 can choose a persistent white background for a
                // child HWND. Keep the host surface transparent; HTML cards
                // own their small opaque appearance.
                ClientSize = new Size(Width, InitialHeight),
                Resizable = false,
                Maximizable = false,
                Minimizable = false,
                ShowInTaskbar = false,
                ShowActivated = false,
                CanFocus = true,
                WindowStyle = WindowStyle.None,
                BackgroundColor = Colors.Transparent,
                Content = layout
            };
            NativeTransparency.Apply(_form);
            // Eto's UITimer interval is in seconds, so the panel re-checks ownership and placement
            // about three times a second while shown.
            _timer = new UITimer { Interval = 0.35 };
            _timer.Elapsed += Refresh;
        }

        internal uint DocumentSerial { get; }

        internal void Show(
            RhinoDoc document,
            IReadOnlyCollection<string> sourceNames)
        {
            // Show falls back to Hide when the window is disposed, there is nothing to show, its
            // document is no longer active, or there is no active view.
            if (_disposed ||
                sourceNames.Count == 0 ||
                RhinoDoc.ActiveDoc?.RuntimeSerialNumber != DocumentSerial ||
                document.Views.ActiveView == null)
            {
                Hide();
                return;
            }

            _bakeButton.Enabled = LiveScriptBaker.HasSelectedOutputs(document);

            // The page-level UI name is always appended and duplicates dropped, so a list already
            // holding it, such as the names a and $page, stays at two entries.
            _sourceNames = sourceNames
                .Concat(new[] { LiveScriptStore.PageUiName })
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            Update(document);
            _surface.Load(document, _sourceNames, false);
            // The timer keeps the panel following viewport moves and main-window changes until
            // Hide stops it.
            _timer.Start();
        }

        internal void Hide()
        {
            if (_disposed)
                return;
            _timer.Stop();
            // The form is detached even when cancelling the surface's edits throws.
            try
            {
                _surface.CancelOwnedEdit();
            }
            finally
            {
                if (_form.Visible)
                    _form.Visible = false;
                Detach();
            }
        }

        private void Bake(object sender, EventArgs e)
        {
            // The document is looked up again by serial because the window can outlive it; bake
            // errors are shown in a warning box rather than thrown.
            var document = RhinoDoc.FromRuntimeSerialNumber(DocumentSerial);
            if (document == null)
                return;
            try
            {
                if (LiveScriptBakeDialog.ConfirmSelectedOutputs(document))
                    RhinoLiveScriptOrchestrator.NudgeView(document);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    RhinoEtoApp.MainWindowForDocument(document),
                    exception.Message,
                    "Bake selected outputs",
                    MessageBoxButtons.OK,
                    MessageBoxType.Warning);
            }
        }

        private void Refresh(object sender, EventArgs e)
        {
            // Each timer tick hides the window once its document is closed or no longer active.
            var document = RhinoDoc.FromRuntimeSerialNumber(DocumentSerial);
            if (document == null ||
                RhinoDoc.ActiveDoc?.RuntimeSerialNumber != DocumentSerial)
            {
                Hide();
                return;
            }
            try
            {
                Update(document);
            }
            catch (Exception exception)
            {
                Hide();
                CybeBexDiagnostics.Report(
                    "live_script_overlay_refresh_failed",
                    exception.Message,
                    RavenLogLevel.Warn,
                    exception);
            }
        }

        private void ContentSizeChanged(int width, int height)
        {
            _contentHeight = height;
            var document = RhinoDoc.FromRuntimeSerialNumber(DocumentSerial);
            if (document != null)
                Reposition(document);
        }

        private void Reposition(RhinoDoc document)
        {
            var view = document.Views.ActiveView;
            // The native form height tracks the HTML's measured size, but
            // cannot exceed a fraction of the live viewport.
            if (view?.ScreenRectangle is not { } rectangle)
                return;
            // Height is the content height plus toolbar and spacing, capped by 60% of the viewport
            // and 420, with a floor of 32: a viewport 800 high with content 90 gives min(420, 122)
            // = 122.
            var height = Math.Min(
                Math.Max(MinimumHeight, Math.Min(MaximumHeight, (int)(rectangle.Height * 0.6))),
                Math.Max(MinimumHeight, _contentHeight + ToolbarHeight + 2));
            // Width keeps the inset on both sides: a viewport 200 wide gives min(280, 172) = 172,
            // and the result never drops below 26.
            var width = Math.Min(Width, Math.Max(26, rectangle.Width - Inset * 2));
            // Returning early when the size is unchanged avoids reapplying transparency and
            // re-placing the form on every tick.
            if (_form.ClientSize.Height == height &&
                _form.ClientSize.Width == width)
                return;
            _form.ClientSize = new Size(width, height);
            NativeTransparency.Apply(_form);
            if (_form.Visible && RhinoDoc.ActiveDoc?.RuntimeSerialNumber == DocumentSerial)
                PlaceAtViewportTopLeft(document);
        }

        private void Update(RhinoDoc document)
        {
            var mainWindow = RhinoEtoApp.MainWindowForDocument(document);
            // If the main window is not visible to the user, the panel is torn down for this tick
            // rather than left floating unowned.
            if (mainWindow == null || !NativeOverlayWindow.Activate(_form, mainWindow))
            {
                // Unlike Hide, this branch leaves the timer running, so a later tick can show the
                // panel again once the main window is available.
                _firstMouse.Dispose();
                if (_form.Visible)
                    _form.Visible = false;
                _surface.CancelOwnedEdit();
                return;
            }
            // Assigning the owner only when it differs avoids needless owner changes on each tick.
            if (!Equals(_form.Owner, mainWindow))
                _form.Owner = mainWindow;

            Reposition(document);
            // Reposition only moves a visible form, so placement is repeated here to set the
            // location before the first Show.
            PlaceAtViewportTopLeft(document);
            if (!_form.Loaded || !_form.Visible)
                _form.Show();
            // Native attachment and first-mouse handling are applied after Show, once the form is
            // shown.
            NativeOverlayWindow.Attach(_form, mainWindow);
            _firstMouse.Enable(_form, mainWindow);
            NativeTransparency.Apply(_form);
        }

        private void PlaceAtViewportTopLeft(RhinoDoc document)
        {
            if (document.Views.ActiveView?.ScreenRectangle is not { } viewportRectangle)
                return;
            // The panel sits Inset pixels inside the viewport corner: a viewport at (100, 50) puts
            // the form at (114, 64).
            _form.Location = new Point(viewportRectangle.Left + Inset, viewportRectangle.Top + Inset);
        }

        /// <summary>
        /// Failures from Discard are reported rather than thrown, so Hide and Dispose always finish
        /// their remaining steps.
        /// </summary>
        private void Detach()
        {
            _firstMouse.Dispose();
            try
            {
                NativeOverlayWindow.Discard(_form);
            }
            catch (Exception exception)
            {
                CybeBexDiagnostics.Report(
                    "live_script_overlay_detach_failed",
                    exception.Message,
                    RavenLogLevel.Warn,
                    exception);
            }
        }

        /// <summary>
        /// Event handlers are removed before the surface shuts down so no callback reaches disposed
        /// parts; setting _disposed first turns later Hide and Show calls into no-ops.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _timer.Stop();
            _timer.Elapsed -= Refresh;
            _timer.Dispose();
            _surface.ContentSizeChanged -= ContentSizeChanged;
            _surface.Shutdown();
            Detach();
            try
            {
                _form.Close();
            }
            catch
            {
                // Rhino may already be tearing the main window down.
            }
        }
    }
}
