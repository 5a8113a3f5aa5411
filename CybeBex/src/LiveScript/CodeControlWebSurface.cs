/*
 * Hosts a web view that shows generated Code Control HTML for one Rhino document. It keeps only
 * the document's runtime serial number and looks the document up again on each use. Sync decides
 * between a full page reload, when the hash of the sources and groups changes, and a cheaper state
 * push by script. The page answers through bridge navigations, which are cancelled, parsed and
 * queued to the Rhino UI thread, where Handle applies them and replies through a resolve script.
 * The _ready flag gates every state push and page selection; Close cancels this surface's edits
 * and unhooks the web view events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;

namespace CybeBex.LiveScript;

/// <summary>A WebView arrangement shared by the main Code Control tab and the selected-object overlay.</summary>
internal sealed class CodeControlWebSurface : Panel
{
    /// <summary>
    /// Document() resolves this serial number and returns null once the document is closed; the
    /// closed-document checks depend on that.
    /// </summary>
    private readonly uint _documentSerial;
    private readonly LiveScriptLog _log;
    private readonly WebView _webView;
    private readonly Action<RhinoDoc, string> _openEntry;
    private readonly Action<RhinoDoc, string> _removeEntry;
    private readonly bool _selectionOverlay;
    /// <summary>
    /// Groups are part of the signature, so changing them forces a reload.
    /// </summary>
    private IReadOnlyList<CodeControlGroup>? _groups;
    /// <summary>
    /// Remembered so Reload and Recover re-apply the same source filter; null means all sources.
    /// </summary>
    private IReadOnlyCollection<string>? _sourceNames;
    /// <summary>
    /// Tags parameter edits from this surface, so cancelling only affects edits started here.
    /// </summary>
    private readonly Guid _editOwner = Guid.NewGuid();
    /// <summary>
    /// Hash of the sources and groups last loaded; setting it to null makes the next Sync reload.
    /// </summary>
    private string? _sourceSignature;
    /// <summary>
    /// The last state JSON sent to the page, compared so that identical states are not sent again.
    /// </summary>
    private string? _stateJson;
    /// <summary>
    /// Passed to the page builder; it is cleared whenever the sources change, so recovery mode only
    /// survives a reload of the same sources.
    /// </summary>
    private bool _recovery;
    private bool _disposed;
    private bool _ready;
    /// <summary>
    /// True between LoadHtml and DocumentLoaded, which lets the inline document navigation through
    /// OnDocumentLoading.
    /// </summary>
    private bool _loadingDocument;
    private bool _showEntries;

    internal CodeControlWebSurface(RhinoDoc document, Action<RhinoDoc, string> openEntry, Action<RhinoDoc, string> removeEntry, bool selectionOverlay = false)
    {
        _ = document ?? throw new ArgumentNullException(nameof(document));
        _openEntry = openEntry ?? throw new ArgumentNullException(nameof(openEntry));
        _removeEntry = removeEntry ?? throw new ArgumentNullException(nameof(removeEntry));
        _selectionOverlay = selectionOverlay;
        _documentSerial = document.RuntimeSerialNumber;
        _log = new LiveScriptLog(_documentSerial);
        _webView = new WebView();
        // Transparency is forced here and again after every load.
        if (selectionOverlay)
        {
            NativeTransparency.Force(_webView);
            NativeTransparency.Force(this);
        }
        _webView.DocumentLoading += OnDocumentLoading;
        _webView.DocumentLoaded += OnDocumentLoaded;
        _webView.OpenNewWindow += OnOpenNewWindow;
        Content = _webView;
    }

    internal string? ErrorMessage { get; private set; }

    /// <summary>Raised on the Rhino UI thread when the selection overlay reports its content size.</summary>
    internal event Action<int, int>? ContentSizeChanged;

    internal event Action<string?>? ErrorChanged;

    internal void Sync(RhinoDoc document, bool forceReload = false) => Sync(document, RhinoLiveScriptOrchestrator.ViewState(document).Sources, forceReload);

    internal void Sync(RhinoDoc document, IReadOnlyCollection<string> sourceNames, bool forceReload = false)
    {
        if (sourceNames is null) throw new ArgumentNullException(nameof(sourceNames));
        _sourceNames = sourceNames;
        // Names absent from the view state are dropped without error: names {a, b} against state
        // sources {a, c} keep only a.
        var visible = sourceNames.ToHashSet(StringComparer.Ordinal);
        var sources = RhinoLiveScriptOrchestrator.ViewState(document).Sources
            .Where(pair => visible.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        Sync(document, sources, forceReload);
    }

    internal void SyncGroups(RhinoDoc document, IReadOnlyList<CodeControlGroup> groups)
    {
        _groups = groups;
        // _groups is assigned first so that Signature already includes the new groups.
        Sync(document, groups.SelectMany(static group => group.Parameters).Distinct(StringComparer.Ordinal).ToArray());
    }

    private void Sync(RhinoDoc document, IReadOnlyDictionary<string, string> sources, bool forceReload)
    {
        ThrowIfDisposed();
        var signature = Signature(sources);
        // The first Sync, with no signature yet, keeps a pending recovery flag, but any later
        // source change clears it.
        if (_sourceSignature is not null && signature != _sourceSignature) _recovery = false;
        // A reload rebuilds the whole page, while an unchanged signature only pushes the current
        // state.
        if (forceReload || signature != _sourceSignature) Reload(document, sources, _recovery);
        else PushState(document);
    }

    internal void Reload(RhinoDoc document)
    {
        _recovery = false;
        // Reloads from scratch without recovery mode, using the last source filter.
        if (_sourceNames is null) Sync(document, forceReload: true);
        else Sync(document, _sourceNames, forceReload: true);
    }

    internal void Recover(RhinoDoc document)
    {
        // Recovery stays on only if the sources still hash the same; otherwise the signature check
        // in Sync turns it off before the reload.
        _recovery = true;
        if (_sourceNames is null) Sync(document, forceReload: true);
        else Sync(document, _sourceNames, forceReload: true);
    }

    internal void CancelInteractions()
    {
        var document = Document();
        // Nothing to cancel when the document is already closed.
        if (document is not null) RhinoLiveScriptOrchestrator.CancelParameterEdits(document, _editOwner);
    }

    internal void ShowEntries(bool showEntries)
    {
        ThrowIfDisposed();
        _showEntries = showEntries;
        // Before the page is ready, the selection is sent when loading completes.
        if (_ready) PushPageSelection();
    }

    private void Reload(RhinoDoc document, IReadOnlyDictionary<string, string> sources, bool recovery)
    {
        // Edits are cancelled and readiness and cached state are reset first, so pushes during the
        // load are skipped and the first push after it always sends.
        CancelInteractions();
        ClearError();
        _ready = false;
        _stateJson = null;
        _sourceSignature = Signature(sources);
        var state = State(document);
        // Set before LoadHtml so the inline navigation is allowed; on a failed build it is reset
        // and the exception is rethrown after logging.
        _loadingDocument = true;
        try
        {
            var html = CodeControlDocument.Build(sources, state, recovery, _selectionOverlay, _groups);
            _webView.LoadHtml(html);
        }
        catch (Exception exception)
        {
            _log.Error("code_control_load_failed", exception, ("selection_overlay", _selectionOverlay));
            _loadingDocument = false;
            throw;
        }
    }

    private void PushState(RhinoDoc document)
    {
        var state = RhinoLiveScriptOrchestrator.ViewState(document);
        // The overlay receives only the controls JSON, and the main tab receives the full state.
        var serialized = _selectionOverlay ? state.ControlsJson : state.FullJson;
        // Skips the script call when the serialized state has not changed; state is cached only
        // once the page is ready, so changes made while it loads are sent after the load.
        if (!_ready || serialized == _stateJson) return;
        _stateJson = serialized;
        // The state JSON is encoded as a JavaScript string literal and parsed in the page, so it
        // never appears as raw script source.
        RunScript("window.__ravenReceiveState(JSON.parse(" + JsonSerializer.Serialize(serialized, LiveScriptJson.Options) + "));", "state update");
    }

    private IReadOnlyDictionary<string, object?> State(RhinoDoc document)
    {
        var state = RhinoLiveScriptOrchestrator.ViewState(document);
        // Dictionary form of the same state, embedded into the HTML at build time.
        return _selectionOverlay ? state.Controls : state.Full;
    }

    private RhinoDoc? Document() => RhinoDoc.FromRuntimeSerialNumber(_documentSerial);

    private string Signature(IReadOnlyDictionary<string, string> sources)
    {
        var payload = JsonSerializer.Serialize(new { sources, groups = _groups }, LiveScriptJson.Options);
        return FrameworkCompatibility.Sha256Hex(payload, 32);
    }

    private void OnDocumentLoaded(object? sender, WebViewLoadedEventArgs eventArgs)
    {
        // Events arriving after Close are ignored.
        if (_disposed) return;
        if (_selectionOverlay) NativeTransparency.Force(_webView);
        // Readiness is set before pushing; failures become ErrorMessage instead of escaping the
        // event handler.
        _loadingDocument = false;
        _ready = true;
        var document = Document();
        if (document is null) return;
        try
        {
            PushState(document);
            PushPageSelection();
        }
        catch (Exception exception)
        {
            SetError(exception.Message);
        }
    }

    private void OnDocumentLoading(object? sender, WebViewLoadingEventArgs eventArgs)
    {
        // Bridge navigations never load. The parsed request is queued through AsyncInvoke and then
        // onto the Rhino UI thread, so it is handled after this event returns.
        if (CodeControlProtocol.IsBridgeNavigation(eventArgs.Uri))
        {
            eventArgs.Cancel = true;
            if (!CodeControlProtocol.TryParse(eventArgs.Uri, out var request, out var error) || request is null)
            {
                SetError(error ?? "Code Control sent an invalid bridge message.");
                return;
            }
            try { Application.Instance.AsyncInvoke(() => RhinoApp.InvokeOnUiThread(new Action(() => Handle(request)))); }
            catch (Exception exception) { SetError(exception.Message); }
            return;
        }
        // Subframe navigations pass; the main frame may only load the inline document while
        // loading, and every other navigation is blocked.
        if (!eventArgs.IsMainFrame) return;
        if (_loadingDocument && CodeControlProtocol.IsInlineDocumentNavigation(eventArgs.Uri)) return;
        eventArgs.Cancel = true;
    }

    private static void OnOpenNewWindow(object? sender, WebViewNewWindowEventArgs eventArgs)
    {
        // Pop-up windows are always refused.
        eventArgs.Cancel = true;
    }

    /// <summary>
    /// This method is async void, so each failure is caught below, reported through SetError and
    /// answered with a failed reply.
    /// </summary>
    private async void Handle(CodeControlRequest request)
    {
        if (_disposed) return;
        var document = Document();
        if (document is null)
        {
            Reply(request.RequestId, false, "This Rhino document is closed.");
            return;
        }

        try
        {
            var sendState = true;
            switch (request.Type)
            {
                case "ready":
                    // The page can also report readiness itself, which then sends the page
                    // selection.
                    _ready = true;
                    PushPageSelection();
                    break;
                case "error":
                    SetError(request.Value.ValueKind == JsonValueKind.String ? request.Value.GetString() : "Authored Code Control source failed.");
                    break;
                case "resize":
                    // Size reports are valid only from the selection overlay.
                    if (!_selectionOverlay || !CodeControlProtocol.TryReadOverlaySize(request.Value, out var width, out var height)) throw new ArgumentException("Code Control sent an invalid overlay size.");
                    ContentSizeChanged?.Invoke(width, height);
                    break;
                case "run":
                    RhinoLiveScriptOrchestrator.SetPaused(document, false);
                    // Running unpauses the document first; work after the await is queued back to
                    // the Rhino UI thread.
                    try { await RhinoLiveScriptOrchestrator.RunNowAsync(document); }
                    catch (Exception exception)
                    {
                        Application.Instance.AsyncInvoke(() => RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            SetError(exception.Message);
                            Reply(request.RequestId, false, exception.Message);
                        })));
                        return;
                    }
                    // A successful run reloads the whole page instead of sending a reply with
                    // state.
                    Application.Instance.AsyncInvoke(() => RhinoApp.InvokeOnUiThread(new Action(() => Reload(document))));
                    return;
                case "set":
                    HandleSet(document, request);
                    // Begin and update replies carry no state; state is returned after commit or
                    // cancel.
                    sendState = request.Phase is not ("begin" or "update");
                    break;
                case "entry-open":
                    _openEntry(document, RequireEntry(document, request.Name));
                    break;
                case "entry-remove":
                    _removeEntry(document, RequireEntry(document, request.Name));
                    // Cleared so the next Sync reloads even if the remaining sources hash the
                    // same.
                    _sourceSignature = null;
                    break;
                case "recover":
                    Recover(document);
                    return;
                default:
                    throw new ArgumentException("Unsupported Code Control request '" + request.Type + "'.");
            }
            var state = sendState ? State(document) : null;
            // The state sent with the reply is cached, so an identical PushState afterwards is
            // skipped.
            if (state is not null) _stateJson = CodeControlDocument.SerializeState(state);
            Reply(request.RequestId, true, null, state);
        }
        catch (Exception exception)
        {
            SetError(exception.Message);
            // A failed reply is only logged, because rethrowing from async void would escape to
            // the UI thread.
            try { Reply(request.RequestId, false, exception.Message); }
            catch (Exception replyException)
            {
                _log.Report(
                    "code_control_reply_failed",
                    RavenLogLevel.Warn,
                    replyException,
                    ("request_id", request.RequestId),
                    ("request_type", request.Type));
            }
        }
    }

    private void HandleSet(RhinoDoc document, CodeControlRequest request)
    {
        var name = request.Name ?? throw new ArgumentException("The parameter name is required.");
        // A missing phase means commit.
        var phase = request.Phase ?? "commit";
        if (!CodeControlProtocol.InteractionPhases.Contains(phase))
            throw new ArgumentException("Unsupported interaction phase '" + phase + "'.");

        switch (phase)
        {
            case "begin":
            case "update":
                // Begin and update only claim the edit for this owner; a value is applied only at
                // commit, after normalization.
                RhinoLiveScriptOrchestrator.BeginParameterEdit(document, name, _editOwner);
                break;
            case "commit":
                RhinoLiveScriptOrchestrator.CommitParameter(
                    document,
                    name,
                    LiveScriptJson.Normalize(request.Value),
                    _editOwner);
                break;
            case "cancel":
                RhinoLiveScriptOrchestrator.CancelParameterEdits(document, _editOwner, name);
                break;
        }

        ClearError();
    }

    private static string RequireEntry(RhinoDoc document, string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("The Live Script entry key is required.");
        // The key must match an existing entry name exactly, using ordinal comparison.
        if (!document.Strings.GetEntryNames("Raven.LiveScripts").Contains(key, StringComparer.Ordinal))
            throw new ArgumentException("Unknown Live Script entry '" + key + "'.");
        return key;
    }

    private void Reply(string requestId, bool ok, string? error, IReadOnlyDictionary<string, object?>? state = null)
    {
        // The reply is validated, then encoded as a string literal like the state push.
        var message = JsonSerializer.Serialize(new { requestId, ok, error, state }, LiveScriptJson.Options);
        CodeControlDocument.ValidateBrowserMessage(message);
        RunScript("window.__ravenResolve(JSON.parse(" + JsonSerializer.Serialize(message, LiveScriptJson.Options) + "));", "bridge response");
    }

    private void RunScript(string script, string context)
    {
        if (_disposed) return;
        try
        {
            // Script faults are logged from a continuation that runs only on failure, and
            // synchronous exceptions are logged below, so RunScript does not throw.
            _webView.ExecuteScriptAsync(script).ContinueWith(task =>
            {
                _log.Report(
                    "code_control_unreachable",
                    RavenLogLevel.Warn,
                    task.Exception?.GetBaseException(),
                    ("operation", context),
                    ("selection_overlay", _selectionOverlay));
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception exception)
        {
            _log.Report(
                "code_control_unreachable",
                RavenLogLevel.Warn,
                exception,
                ("operation", context),
                ("selection_overlay", _selectionOverlay));
        }
    }

    private void PushPageSelection()
        => RunScript("window.__ravenSelectPage && window.__ravenSelectPage(" + JsonSerializer.Serialize(_showEntries ? "entries" : "controls", LiveScriptJson.Options) + ");", "page selection");

    private void SetError(string? error)
    {
        // A blank error gets a default text; it is logged only when it changes, but ErrorChanged
        // is raised on every call.
        var next = string.IsNullOrWhiteSpace(error) ? "Authored Code Control source failed." : error;
        if (ErrorMessage != next)
            _log.Report(
                "code_control_failed",
                RavenLogLevel.Error,
                null,
                ("error", next),
                ("selection_overlay", _selectionOverlay));
        ErrorMessage = next;
        ErrorChanged?.Invoke(ErrorMessage);
    }

    private void ClearError()
    {
        // ErrorChanged is raised only when an error was actually set.
        if (ErrorMessage is null) return;
        ErrorMessage = null;
        ErrorChanged?.Invoke(null);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CodeControlWebSurface));
    }

    internal void Close()
    {
        // Close can be called repeatedly; a failed edit cancellation is logged, and the finally
        // block still marks the surface disposed and unhooks every handler.
        if (_disposed) return;
        try
        {
            CancelInteractions();
        }
        catch (Exception exception)
        {
            _log.Report(
                "code_control_close_failed",
                RavenLogLevel.Warn,
                exception,
                ("selection_overlay", _selectionOverlay));
        }
        finally
        {
            _disposed = true;
            _webView.DocumentLoading -= OnDocumentLoading;
            _webView.DocumentLoaded -= OnDocumentLoaded;
            _webView.OpenNewWindow -= OnOpenNewWindow;
        }
    }
}
