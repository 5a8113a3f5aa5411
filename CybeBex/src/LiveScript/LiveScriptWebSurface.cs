/*
 * Hosts an Eto WebView that renders a Live Script page built from one Rhino document's sources and
 * view state, and carries messages between that page and the document. The Load overloads compute
 * a signature from the sources plus any groups. A new signature, or a forced load, rebuilds the
 * HTML; otherwise only the current state is pushed into the page by script. The page talks back by
 * navigating to bridge URLs, which OnDocumentLoading cancels, parses and queues onto the UI thread
 * for HandleAsync; HandleAsync then answers through Reply. The _ready flag, the cached _stateJson
 * and the per-instance _editOwner token are shared across these paths, and Shutdown must run last
 * to release held edits and unhook the WebView events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using RhinoRuntime = Rhino.Runtime;

namespace CybeBex.LiveScript
{
    internal sealed class LiveScriptWebSurface : Panel
    {
        /// <summary>
        /// Only the runtime serial is kept, so each later access goes through DocumentOrNull and
        /// sees null once the document is closed.
        /// </summary>
        private readonly uint _documentSerial;
        private readonly LiveScriptLog _log;
        private readonly WebView _webView;
        private readonly Action<RhinoDoc, string> _openEntry;
        private readonly Action<RhinoDoc, string> _removeEntry;
        private readonly bool _selectionOverlay;
        /// <summary>
        /// Set only by the groups overload of Load; it stays in effect for every later load and is
        /// part of the source signature.
        /// </summary>
        private IReadOnlyList<LiveScriptGroup>? _groups;
        /// <summary>
        /// The last visible-source filter, reused by Recover and RecoverAfterReset; null means
        /// every stored source is loaded.
        /// </summary>
        private IReadOnlyCollection<string>? _sourceNames;
        /// <summary>
        /// Digest of the last loaded sources and groups; setting it to null makes the next Load
        /// rebuild the page even when the sources are unchanged.
        /// </summary>
        private string? _sourceSignature;
        /// <summary>
        /// Last state JSON pushed or replied to the page; SendState skips sending when the new JSON
        /// is equal to it, and each page rebuild clears it.
        /// </summary>
        private string? _stateJson;
        /// <summary>
        /// Passed into the generated page; RecoverAfterReset sets it, while Recover and a changed
        /// source signature clear it.
        /// </summary>
        private bool _recovery;
        private bool _disposed;
        /// <summary>
        /// Gates state pushes and page selection; it is set by DocumentLoaded or by a "ready"
        /// message from the page, and cleared at the start of each rebuild.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// True from LoadHtml until DocumentLoaded; only in that window may a main-frame navigation
        /// to a navigable URI proceed.
        /// </summary>
        private bool _loadingDocument;
        private bool _showEntries;
        /// <summary>
        /// Owner token passed with every parameter edit begun, committed or released from this
        /// surface, so CancelOwnedEdit releases just the edits registered under it.
        /// </summary>
        private readonly Guid _editOwner = Guid.NewGuid();

        internal LiveScriptWebSurface(RhinoDoc document, Action<RhinoDoc, string> openEntry, Action<RhinoDoc, string> removeEntry, bool selectionOverlay = false)
        {
            // The document is checked and read for its serial only; no reference to it is stored.
            _ = document ?? throw new ArgumentNullException(nameof(document));
            _openEntry = openEntry ?? throw new ArgumentNullException(nameof(openEntry));
            _removeEntry = removeEntry ?? throw new ArgumentNullException(nameof(removeEntry));
            _selectionOverlay = selectionOverlay;
            _documentSerial = document.RuntimeSerialNumber;
            _log = new LiveScriptLog(_documentSerial);
            _webView = new WebView();
            if (selectionOverlay)
            {
                NativeTransparency.Apply(_webView);
                // Eto can inset the native WebView by a few pixels when it is
                // hosted by a Panel/VisualDecorator chain. An exact overlay
                // must be a direct child of its clear container so the host size
                // matches the bundle's measured required control bounds.
                NativeTransparency.Apply(this);
            }
            // These three handlers are the ones Shutdown detaches.
            _webView.DocumentLoading += OnDocumentLoading;
            _webView.DocumentLoaded += OnDocumentLoaded;
            _webView.OpenNewWindow += BlockNewWindow;
            Content = _webView;
        }

        internal string? ErrorMessage { get; private set; }
        internal event Action<string?>? ErrorChanged;
        internal event Action<int, int>? ContentSizeChanged;

        /// <summary>
        /// Screenshots the WebView into a new PNG file at path. The view must be ready, visible,
        /// non-empty and lie wholly on one screen, otherwise an InvalidOperationException is thrown
        /// and no file is written.
        /// </summary>
        internal void CaptureVisualVerification(string path)
        {
            ThrowIfDisposed();
            if (!_ready || !_webView.Visible || _webView.Size.Width < 1 || _webView.Size.Height < 1)
                throw new InvalidOperationException("Live Script is not loaded and visible; open the panel before capturing it.");
            // Both corners are mapped to screen coordinates and the size is taken from their
            // difference; for example corners (100, 200) and (500, 500) give a 400 × 300 rectangle
            // at (100, 200).
            var topLeft = _webView.PointToScreen(new PointF(0, 0));
            var bottomRight = _webView.PointToScreen(new PointF(_webView.Size.Width, _webView.Size.Height));
            var bounds = new RectangleF(
                topLeft.X,
                topLeft.Y,
                bottomRight.X - topLeft.X,
                bottomRight.Y - topLeft.Y);
            if (bounds.Width < 1f || bounds.Height < 1f)
                throw new InvalidOperationException("Live Script has no visible screen area.");

            // Screen.GetImage takes the same logical Eto screen coordinates
            // that PointToScreen returns. Rhino's Eto WebView may be much
            // larger than the physical pixel-grid on Retina displays; never
            // mix physical WebView pixels with logical screen coordinates.
            var screen = Screen.FromRectangle(bounds);
            var visibleArea = screen.Bounds;
            // A rectangle that runs off its screen's bounds, or across two screens, is rejected
            // rather than captured in part.
            if (bounds.X < visibleArea.X
                || bounds.Y < visibleArea.Y
                || bounds.Right > visibleArea.Right
                || bounds.Bottom > visibleArea.Bottom)
            {
                throw new InvalidOperationException("Live Script must be fully visible on one screen before capturing it.");
            }

            // On macOS the capture comes back as PNG bytes that are written unchanged.
            if (FrameworkCompatibility.IsMacOS)
            {
                var png = RavenScreenCapture.CaptureScreen(
                    bounds.X,
                    bounds.Y,
                    bounds.Width,
                    bounds.Height);
                WriteNewFileAtomically(path, stream => stream.Write(png, 0, png.Length));
                return;
            }

            // Other platforms read the screen through Eto; the using declaration disposes the
            // returned image.
            using var image = screen.GetImage(bounds);
            if (image is null)
                throw new InvalidOperationException("Screen capture is unavailable; check OS screen-recording permissions and that Live Script is visible.");

            // Eto can return a lightweight Image instance. Bitmap.Save is the
            // documented Eto API for writing an Image, so convert exactly once
            // and never mutate the WebView rendering.
            var createdBitmap = image is Bitmap
                ? null
                : new Bitmap(image, interpolation: ImageInterpolation.Default);
            try
            {
                var renderedBitmap = (image as Bitmap) ?? createdBitmap!;
                WriteNewFileAtomically(path, stream =>
                    renderedBitmap.Save(stream, ImageFormat.Png));
            }
            finally
            {
                createdBitmap?.Dispose();
            }
        }

        /// <summary>
        /// FileMode.CreateNew makes the call fail if path already exists, so an existing file is
        /// never overwritten. If writing fails after the file was created, the partial file is
        /// deleted. If opening fails, created stays false and nothing is deleted. The original
        /// exception is rethrown in both cases.
        /// </summary>
        private static void WriteNewFileAtomically(string path, Action<Stream> write)
        {
            var created = false;
            try
            {
                using var output = new FileStream(
                    path,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None);
                created = true;
                write(output);
            }
            catch
            {
                if (created)
                {
                    try { File.Delete(path); }
                    catch { /* the original error describes the failed capture */ }
                }

                throw;
            }
        }

        /// <summary>
        /// Loads every stored source without recording a source filter, so Recover later loads all
        /// sources again.
        /// </summary>
        internal void Load(RhinoDoc document, bool force = false)
        {
            Load(document, RhinoLiveScriptOrchestrator.GetViewState(document).Sources, force);
        }

        /// <summary>
        /// Keeps only the stored sources whose keys are in sourceNames, compared ordinally; names
        /// with no stored source are dropped without error. The names are remembered for Recover.
        /// </summary>
        internal void Load(RhinoDoc document, IReadOnlyCollection<string> sourceNames, bool force = false)
        {
            _sourceNames = sourceNames ?? throw new ArgumentNullException(nameof(sourceNames));
            var visible = sourceNames.ToHashSet(StringComparer.Ordinal);
            var sources = RhinoLiveScriptOrchestrator.GetViewState(document).Sources
                .Where(source => visible.Contains(source.Key))
                .ToDictionary(source => source.Key, source => source.Value, StringComparer.Ordinal);
            Load(document, sources, force);
        }

        /// <summary>
        /// Remembers the groups and loads the union of their parameter names with duplicates
        /// removed; for example groups [a, b] and [b, c] load a, b and c.
        /// </summary>
        internal void Load(RhinoDoc document, IReadOnlyList<LiveScriptGroup> groups)
        {
            _groups = groups;
            Load(document,
                groups.SelectMany(group => group.Parameters).Distinct(StringComparer.Ordinal).ToArray(),
                force: false);
        }

        /// <summary>
        /// Chooses between a full page rebuild and a plain state push by comparing the signature
        /// with the one last loaded.
        /// </summary>
        private void Load(RhinoDoc document, IReadOnlyDictionary<string, string> sources, bool force)
        {
            ThrowIfDisposed();
            var signature = SourceSignature(sources);
            // The first load (no previous signature) keeps a pending recovery flag; a load with
            // different sources drops it.
            if (_sourceSignature is not null && signature != _sourceSignature)
                _recovery = false; // A new source graph is not a recovery reload.
            if (force || signature != _sourceSignature)
                LoadDocument(document, sources, _recovery);
            else
                SendState(document);
        }

        /// <summary>
        /// Forces a rebuild with the last source filter and the recovery flag off.
        /// </summary>
        internal void Recover(RhinoDoc document)
        {
            _recovery = false;
            if (_sourceNames is null)
                Load(document, force: true);
            else
                Load(document, _sourceNames, force: true);
        }

        /// <summary>
        /// Same forced rebuild as Recover, but the page is built with the recovery flag on.
        /// </summary>
        internal void RecoverAfterReset(RhinoDoc document)
        {
            _recovery = true;
            if (_sourceNames is null)
                Load(document, force: true);
            else
                Load(document, _sourceNames, force: true);
        }

        /// <summary>
        /// Releases every parameter edit held under _editOwner; does nothing once the document is
        /// closed.
        /// </summary>
        internal void CancelOwnedEdit()
        {
            var document = DocumentOrNull();
            if (document is not null)
                RhinoLiveScriptOrchestrator.ReleaseParameters(document, _editOwner);
        }

        /// <summary>
        /// The choice is stored even when the page is not ready; OnDocumentLoaded and the "ready"
        /// message apply it later.
        /// </summary>
        internal void ShowEntries(bool visible)
        {
            ThrowIfDisposed();
            _showEntries = visible;
            if (_ready) ApplySelectedPage();
        }

        /// <summary>
        /// Rebuilds the page with the given text as the page-level UI source in place of the stored
        /// one; the document is not changed.
        /// </summary>
        internal void ReplaceSourceForAutomation(string source)
        {
            ThrowIfDisposed();
            var document = DocumentOrNull() ?? throw new InvalidOperationException("This Rhino document is closed.");
            var sources = RhinoLiveScriptOrchestrator.GetViewState(document).Sources
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            sources[LiveScriptStore.PageUiName] = source;
            LoadDocument(document, sources, _recovery);
        }

        /// <summary>
        /// Releases this surface's held edits and clears the error before rebuilding. It marks the
        /// page not ready, drops the cached state so the post-load SendState does not skip, and
        /// records the new signature so a repeat Load with the same sources only pushes state.
        /// </summary>
        private void LoadDocument(RhinoDoc document, IReadOnlyDictionary<string, string> sources, bool recovery)
        {
            CancelOwnedEdit();
            ClearError();
            _ready = false;
            _stateJson = null;
            _sourceSignature = SourceSignature(sources);
            // The current state is embedded in the generated HTML, so the page has data before the
            // first push.
            var state = PublicState(document);

            // Set before LoadHtml so OnDocumentLoading lets the page's own load navigation
            // through; the catch block clears it when LoadHtml throws.
            _loadingDocument = true;
            try
            {
                _webView.LoadHtml(LiveScriptDocument.Create(sources, state, recovery, _selectionOverlay, _groups));
            }
            catch (Exception ex)
            {
                _log.Error("live_script_load_failed", ex, ("selection_overlay", _selectionOverlay));
                _loadingDocument = false;
                throw;
            }
        }

        /// <summary>
        /// Overlays receive only the controls JSON, full surfaces the full JSON. The JSON is cached
        /// even while the page is not ready, but is executed only when ready.
        /// </summary>
        private void SendState(RhinoDoc document)
        {
            var interfaceState = RhinoLiveScriptOrchestrator.GetViewState(document);
            var publicState = _selectionOverlay ? interfaceState.ControlsJson : interfaceState.FullJson;
            if (string.Equals(publicState, _stateJson, StringComparison.Ordinal)) return;
            _stateJson = publicState;
            // The JSON text is serialized once more into a JavaScript string literal and parsed in
            // the page, so the state arrives as data rather than as inline script.
            if (_ready)
                this.Start("window.__ravenReceiveState(JSON.parse(" +
                    JsonSerializer.Serialize(publicState, LiveScriptJson.Options) +
                    "));", "state update");
        }

        /// <summary>
        /// Same overlay/full choice as SendState, but as a dictionary for embedding in the page or
        /// in replies.
        /// </summary>
        private IReadOnlyDictionary<string, object?> PublicState(RhinoDoc document)
        {
            var interfaceState = RhinoLiveScriptOrchestrator.GetViewState(document);
            return _selectionOverlay ? interfaceState.Controls : interfaceState.Full;
        }

        private RhinoDoc? DocumentOrNull() => global::Rhino.RhinoDoc.FromRuntimeSerialNumber(_documentSerial);

        /// <summary>
        /// Serializes the sources and the current groups together and keeps a 32-character digest
        /// prefix, so changing groups alone also changes the signature.
        /// </summary>
        private string SourceSignature(IReadOnlyDictionary<string, string> sources)
        {
            var payload = new
            {
                sources,
                groups = _groups
            };
            return FrameworkCompatibility.digest_prefix(
                JsonSerializer.Serialize(payload, LiveScriptJson.Options), 32);
        }

        /// <summary>
        /// Transparency is applied again after load for overlays. Failures while pushing state or
        /// selecting the page become ErrorMessage instead of escaping the event handler.
        /// </summary>
        private void OnDocumentLoaded(object? sender, WebViewLoadedEventArgs e)
        {
            if (_disposed) return;
            if (_selectionOverlay)
                NativeTransparency.Apply(_webView);
            _loadingDocument = false;
            _ready = true;
            var document = DocumentOrNull();
            // With the document closed the page is marked ready but receives no state.
            if (document is null) return;
            try
            {
                SendState(document);
                ApplySelectedPage();
            }
            catch (Exception caught)
            {
                RaiseError(caught.Message);
            }
        }

        /// <summary>
        /// Bridge URLs are always cancelled and handled as messages. Main-frame navigations are
        /// cancelled unless a page load is in progress and the URI is navigable, while other
        /// non-bridge subframe navigations proceed.
        /// </summary>
        private void OnDocumentLoading(object? sender, WebViewLoadingEventArgs e)
        {
            if (LiveScriptProtocol.IsBridgeUrl(e.Uri))
            {
                e.Cancel = true;
                if (LiveScriptProtocol.TryParse(e.Uri, out var request, out var error) && request is not null)
                {
                    // Rhino/Eto may expose DocumentLoading from a native
                    // WebView callback. Marshal explicitly onto the UI thread
                    // before touching Rhino.RhinoDoc.
                    try
                    {
                        // The request is queued through Eto and then Rhino's UI-thread invoke, so
                        // HandleAsync runs later on the UI thread and not inside the navigation
                        // callback.
                        Application.Instance.AsyncInvoke(() =>
                            RhinoApp.InvokeOnUiThread(new Action(() => HandleAsync(request))));
                    }
                    catch (Exception dispatchFailure)
                    {
                        RaiseError(dispatchFailure.Message);
                    }
                }
                else RaiseError(error ?? "Live Script sent an invalid bridge message.");
            }
            else if (e.IsMainFrame && (!_loadingDocument || !LiveScriptProtocol.IsNavigable(e.Uri)))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Dispatches one page request by type and answers it with Reply, attaching the public
        /// state for most types. Failures set ErrorMessage and reply with ok false; "recover",
        /// "run" and a closed document take their own paths.
        /// </summary>
        private async void HandleAsync(LiveScriptRequest request)
        {
            if (_disposed) return;
            var document = DocumentOrNull();
            if (document is null)
            {
                Reply(request.RequestId, false, "This Rhino document is closed.");
                return;
            }

            try
            {
                IReadOnlyDictionary<string, object?>? publicState = null;
                switch (request.Type)
                {
                    case "set":
                        ApplySet(document, request);
                        // Replies to "begin" and "update" carry no state; "commit", "cancel" and
                        // the default commit phase carry the full public state.
                        publicState = request.Phase is "begin" or "update" ? null : PublicState(document);
                        break;
                    case "entry-open":
                        _openEntry(document, RequireEntry(document, request.Name));
                        publicState = PublicState(document);
                        break;
                    case "entry-remove":
                        _removeEntry(document, RequireEntry(document, request.Name));
                        // Clearing the signature makes the next Load rebuild the page even if the
                        // remaining sources are unchanged.
                        _sourceSignature = null;
                        publicState = PublicState(document);
                        break;
                    case "recover":
                        // The page is replaced by the reload, so no reply is sent.
                        Recover(document);
                        return;
                    case "ready":
                        // The page can announce readiness itself, so scripts may start before
                        // DocumentLoaded fires.
                        _ready = true;
                        ApplySelectedPage();
                        publicState = PublicState(document);
                        break;
                    case "error":
                        // A string value from the page becomes the error text; any other value
                        // kind uses the default message.
                        RaiseError(request.Value.ValueKind == JsonValueKind.String
                            ? request.Value.GetString()
                            : "Authored Live Script source failed.");
                        publicState = PublicState(document);
                        break;
                    case "resize":
                        // Only overlays accept size reports; an invalid size throws and is
                        // answered as a failed request by the catch block.
                        if (!_selectionOverlay ||
                            !LiveScriptProtocol.TryReadSize(
                                request.Value, out var width, out var height))
                        {
                            throw new ArgumentException("Live Script sent an invalid overlay size.");
                        }

                        ContentSizeChanged?.Invoke(width, height);
                        break;
                    case "run":
                        // Unpauses the document, then awaits the run. After the await, error
                        // reporting and the state push are queued back to the UI thread.
                        RhinoLiveScriptOrchestrator.SetPaused(document, false);
                        try
                        {
                            await RhinoLiveScriptOrchestrator.RunNowAsync(document);
                        }
                        catch (Exception caught)
                        {
                            Application.Instance.AsyncInvoke(() =>
                                RhinoApp.InvokeOnUiThread(new Action(() => RaiseError(caught.Message))));
                            Reply(request.RequestId, false, caught.Message);
                            return;
                        }

                        // The success path sends no bridge reply; the page receives the new state
                        // through SendState.
                        Application.Instance.AsyncInvoke(() =>
                            RhinoApp.InvokeOnUiThread(new Action(() => SendState(document))));
                        return;
                    default:
                        throw new ArgumentException($"Unsupported Live Script request '{request.Type}'.");
                }

                if (publicState is not null)
                    _stateJson = LiveScriptDocument.State(publicState);
                Reply(request.RequestId, true, state: publicState);
            }
            catch (Exception ex)
            {
                // Each failure both sets ErrorMessage and answers ok false; if the reply itself
                // fails, for example on the size check, it is only logged.
                RaiseError(ex.Message);
                try { Reply(request.RequestId, false, ex.Message); }
                catch (Exception replyEx)
                {
                    _log.Report("live_script_reply_failed", RavenLogLevel.Warn, replyEx,
                        ("request_id", request.RequestId),
                        ("request_type", request.Type));
                }
            }
        }

        /// <summary>
        /// A missing phase means "commit". "begin" and "update" only claim the parameter for this
        /// owner, "commit" writes the normalized value, and "cancel" releases just the named
        /// parameter. The error is cleared only after the step succeeds.
        /// </summary>
        private void ApplySet(RhinoDoc document, LiveScriptRequest request)
        {
            var name = request.Name ?? throw new ArgumentException("The parameter name is required.");
            var phase = request.Phase ?? "commit";
            if (!LiveScriptProtocol.InteractionPhases.Contains(phase))
                throw new ArgumentException($"Unsupported interaction phase '{phase}'.");

            switch (phase)
            {
                case "begin":
                case "update":
                    RhinoLiveScriptOrchestrator.BeginParameterEdit(document, name, _editOwner);
                    break;
                case "commit":
                    RhinoLiveScriptOrchestrator.SetParameterValue(
                        document, name, LiveScriptJson.Normalize(request.Value), _editOwner);
                    break;
                case "cancel":
                    RhinoLiveScriptOrchestrator.ReleaseParameters(document, _editOwner, name);
                    break;
            }

            ClearError();
        }

        /// <summary>
        /// Accepts the key only if it is an entry name under "Raven.LiveScripts" in the document's
        /// string table, compared ordinally, and returns it unchanged.
        /// </summary>
        private static string RequireEntry(RhinoDoc document, string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("The Live Script entry key is required.");
            var entries = document.Strings.GetEntryNames("Raven.LiveScripts");
            if (!entries.Contains(key, StringComparer.Ordinal))
                throw new ArgumentException($"Unknown Live Script entry '{key}'.");
            return key;
        }

        /// <summary>
        /// Sends the requestId, ok, error and state envelope to the page's resolver; unlike
        /// SendState it does not wait for _ready.
        /// </summary>
        private void Reply(string requestId, bool ok, string? error = null, IReadOnlyDictionary<string, object?>? state = null)
        {
            var message = JsonSerializer.Serialize(new
            {
                requestId,
                ok,
                error,
                state
            }, LiveScriptDocument.PageJson);
            // The message is held to the same 1 MB browser message limit as the page state before it
            // is sent.
            LiveScriptDocument.ValidateState(message);
            // As in SendState, the message is serialized again into a JavaScript string literal
            // for JSON.parse.
            this.Start("window.__ravenResolve(JSON.parse(" +
                JsonSerializer.Serialize(message, LiveScriptJson.Options) + "));", "bridge response");
        }

        /// <summary>
        /// Runs the script without waiting. A synchronous throw and a faulted task are both logged
        /// as warnings labelled with context, and nothing runs after Shutdown.
        /// </summary>
        private void Start(string script, string context)
        {
            if (_disposed) return;
            try
            {
                _webView.ExecuteScriptAsync(script).ContinueWith(task =>
                {
                    _log.Report("live_script_unreachable", RavenLogLevel.Warn, task.Exception?.GetBaseException(),
                        ("operation", context),
                        ("selection_overlay", _selectionOverlay));
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception caught)
            {
                _log.Report("live_script_unreachable", RavenLogLevel.Warn, caught,
                    ("operation", context),
                    ("selection_overlay", _selectionOverlay));
            }
        }

        private void ApplySelectedPage()
        {
            // The page name is serialized as a JavaScript string, and the existence check makes
            // the call a no-op until the page defines the function.
            Start("window.__ravenSelectPage && window.__ravenSelectPage(" +
                JsonSerializer.Serialize(_showEntries ? "entries" : "controls", LiveScriptJson.Options) + ");",
                "page selection");
        }

        private void RaiseError(string? message)
        {
            // Blank messages become the default text; the failure is logged only when the text
            // changes, but ErrorChanged is raised on each call.
            var normalized = string.IsNullOrWhiteSpace(message) ? "Authored Live Script source failed." : message;
            if (ErrorMessage != normalized)
                _log.Report("live_script_failed", RavenLogLevel.Error, null,
                    ("error", normalized),
                    ("selection_overlay", _selectionOverlay));
            ErrorMessage = normalized;
            ErrorChanged?.Invoke(ErrorMessage);
        }

        private void ClearError()
        {
            // ErrorChanged is raised only when an error was actually set.
            if (ErrorMessage is null) return;
            ErrorMessage = null;
            ErrorChanged?.Invoke(null);
        }

        /// <summary>
        /// Every request to open a new window is cancelled.
        /// </summary>
        private static void BlockNewWindow(object? sender, WebViewNewWindowEventArgs e) { e.Cancel = true; }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(LiveScriptWebSurface));
        }

        /// <summary>
        /// Releases held edits, logging instead of throwing on failure. The finally block then
        /// marks the surface disposed and detaches the three WebView handlers, so later calls
        /// either return early or throw ObjectDisposedException.
        /// </summary>
        internal void Shutdown()
        {
            if (_disposed) return;
            try { CancelOwnedEdit(); }
            catch (Exception ex) { _log.Report("live_script_close_failed", RavenLogLevel.Warn, ex, ("selection_overlay", _selectionOverlay)); }
            finally
            {
                _disposed = true;
                _webView.DocumentLoading -= OnDocumentLoading;
                _webView.DocumentLoaded -= OnDocumentLoaded;
                _webView.OpenNewWindow -= BlockNewWindow;
            }
        }
    }
}
