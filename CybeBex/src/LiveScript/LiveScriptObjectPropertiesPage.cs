/*
 * Rhino object properties page that shows the parameter controls needed by the Live Scripts
 * attached to the selected objects. UpdatePage records the document serial and the selected ids.
 * Refresh resolves attachments, asks the orchestrator's view state for the required parameters,
 * and loads them into one lazily created web surface. A static DocumentChanged subscription
 * refreshes the page while it is active. Disposing the host panel unsubscribes and releases the
 * surface.
 */
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;

namespace CybeBex.LiveScript;

/// <summary>Object properties page that shows the Live Scripts attached to the selected objects.</summary>
public sealed partial class LiveScriptObjectPropertiesPage : ObjectPropertiesPage
{
    /// <summary>
    /// Null until the first Refresh and again after DisposeSurface.
    /// </summary>
    private LiveScriptWebSurface? _surface;
    private uint _documentSerial;
    private bool _active;
    /// <summary>
    /// The page control handed to Rhino; it stays the same object while its content is created and
    /// cleared.
    /// </summary>
    private readonly PropertiesHost _host = new();
    private Guid[] _objects = Array.Empty<Guid>();

    public LiveScriptObjectPropertiesPage()
    {
        // A static event, so the handler keeps this page reachable until Dispose removes it.
        RhinoLiveScriptOrchestrator.DocumentChanged += OnDocumentChanged;
        // Ties cleanup to the host's own disposal.
        _host.Disposing = Dispose;
    }

    public override string EnglishPageTitle => "Raven Live Scripts";
    public override string PageIconEmbeddedResourceString => "CybeBex.Resources.HorizontalSliders.svg";
    public override object PageControl => _host;
    public override int Index => int.MaxValue;
    /// <summary>
    /// Shown when at least one selected object has an attachment.
    /// </summary>
    public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e) =>
        e.Objects.Any(o => LiveScriptStore.GetAttachments(o).Count > 0);

    public override bool OnActivate(bool active)
    {
        // On deactivation the surface is told to cancel its edit, if a surface exists.
        _active = active;
        if (active) Refresh();
        else _surface?.CancelOwnedEdit();
        return base.OnActivate(active);
    }
    public override void UpdatePage(ObjectPropertiesPageEventArgs e)
    {
        // A different document invalidates the current surface.
        if (_documentSerial != e.Document.RuntimeSerialNumber) DisposeSurface();
        _documentSerial = e.Document.RuntimeSerialNumber;
        // Only ids are stored, so Refresh looks objects up again and skips deleted ones.
        _objects = e.Objects.Select(o => o.Id).ToArray();
        Refresh();
    }

    private void OnDocumentChanged(RhinoDoc document)
    {
        // Ignores changes from other documents and changes that arrive while inactive.
        if (_active && document.RuntimeSerialNumber == _documentSerial) Refresh();
    }

    /// <summary>
    /// Shows the parameter controls that the Live Scripts attached to the selected objects require,
    /// as the selection overlay does, creating the surface on first use.
    /// </summary>
    private void Refresh()
    {
        var document = RhinoDoc.FromRuntimeSerialNumber(_documentSerial);
        if (document is null) return;
        // Distinct merges nodes attached to more than one selected object.
        var nodes = _objects.Select(id => document.Objects.FindId(id))
            .Where(item => item is { IsDeleted: false })
            .SelectMany(LiveScriptStore.GetAttachments)
            .Distinct()
            .ToArray();
        var state = RhinoLiveScriptOrchestrator.GetViewState(document);
        // Keeps only parameters with a known source, always appends the page UI name, and the
        // ordinal Distinct drops it if it was already listed.
        var sourceNames = state.Graph.RequiredParameters(nodes)
            .Where(state.Sources.ContainsKey)
            .Append(LiveScriptStore.PageUiName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (_surface is null)
        {
            // Entries cannot be opened or removed from this page, as in the selection overlay.
            _surface = new LiveScriptWebSurface(document, (_, __) => { }, (_, __) => { });
            _host.Content = _surface;
        }
        // The existing surface is reused and reloaded on every refresh.
        _surface.Load(document, sourceNames, false);
    }

    private void DisposeSurface()
    {
        _surface?.Dispose();
        _host.Content?.Dispose();
        _host.Content = null;
        _surface = null;
    }

    private void Dispose()
    {
        // Set first so a pending DocumentChanged no longer triggers a refresh.
        _active = false;
        RhinoLiveScriptOrchestrator.DocumentChanged -= OnDocumentChanged;
        DisposeSurface();
    }
    /// <summary>
    /// Invokes Disposing only on explicit disposal and clears it, so a repeated Dispose does not
    /// run cleanup twice.
    /// </summary>
    private sealed class PropertiesHost : Panel { internal Action? Disposing; protected override void Dispose(bool disposing) { if (disposing) { Disposing?.Invoke(); Disposing = null; } base.Dispose(disposing); } }
}
