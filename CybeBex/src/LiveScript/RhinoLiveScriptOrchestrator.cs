/*
 * Keeps one live-script session per open Rhino document, keyed by runtime serial number, and
 * routes both the public API and Rhino's document events to it. Initialize subscribes to document,
 * object, selection and undo events once and creates sessions for documents already open; Shutdown
 * reverses that and disposes every session. Sessions ask for work through MarkPending, which
 * queues their serial and hooks RhinoApp.Idle a single time; the idle handler drains the queue and
 * runs each session that still exists. During an undo or redo, every session's store signature is
 * captured at the start, user-string and object-add events are skipped while that capture exists,
 * and the sessions are reloaded with it at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace CybeBex.LiveScript;

public static class RhinoLiveScriptOrchestrator
{
    /// <summary>
    /// One lock guards the session map, the pending set, both flags and the undo baselines.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Sessions are created lazily by GetSession and are removed only by DisposeSession or
    /// Shutdown.
    /// </summary>
    private static readonly Dictionary<uint, LiveScriptDocumentSession> Documents = [];
    /// <summary>
    /// Serials whose session asked for an idle-time run. Being a set, repeated requests before the
    /// next idle give a single run.
    /// </summary>
    private static readonly HashSet<uint> Pending = [];
    private static bool _initialized;
    /// <summary>
    /// True while OnRhinoIdle is attached, so MarkPending subscribes it at most once until the idle
    /// handler detaches itself.
    /// </summary>
    private static bool _idleSubscribed;
    /// <summary>
    /// Serial to store signature, filled at undo/redo start and emptied at the end. It is replaced
    /// as a whole rather than mutated, so the end handler can keep the captured instance.
    /// </summary>
    private static Dictionary<uint, string> _undoBaselines = [];
    /// <summary>
    /// Default workspace is a per-document temp folder named by runtime serial, e.g. serial 3 gives
    /// &lt;temp&gt;/CybeBex/live-script-workspaces/3.
    /// </summary>
    private static Func<RhinoDoc, string> _workspaceResolver =
        static document => System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "CybeBex",
            "live-script-workspaces",
            document.RuntimeSerialNumber.ToString());

    /// <summary>
    /// Each listener is called separately by OnDocumentViewChanged.
    /// </summary>
    internal static event Action<RhinoDoc> DocumentChanged;

    /// <summary>
    /// Passes the current resolver, which is the temp-folder default unless an earlier call
    /// replaced it.
    /// </summary>
    public static void Initialize() => Initialize(_workspaceResolver);

    /// <summary>
    /// Only the first call takes effect. Later calls return early and keep the first resolver, but
    /// a null resolver still throws because the check comes before the lock.
    /// </summary>
    public static void Initialize(Func<RhinoDoc, string> workspaceResolver)
    {
        if (workspaceResolver == null) throw new ArgumentNullException(nameof(workspaceResolver));
        lock (Gate)
        {
            if (_initialized) return;
            // The flag is set under the lock so concurrent callers cannot both subscribe. The
            // subscriptions themselves happen after the lock is released.
            _initialized = true;
            _workspaceResolver = workspaceResolver;
        }
        RhinoDoc.NewDocument += OnNewDocument;
        // Opened files go through the same handler as new ones, so both reach OnDocumentOpened.
        RhinoDoc.EndOpenDocument += OnNewDocument;
        RhinoDoc.CloseDocument += OnCloseDocument;
        RhinoDoc.AddRhinoObject += OnAddRhinoObject;
        RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
        // Undelete shares the delete handler, so restored objects also reach OnObjectDeleted.
        RhinoDoc.UndeleteRhinoObject += OnDeleteRhinoObject;
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
        RhinoDoc.SelectObjects += OnSelectObjects;
        RhinoDoc.DeselectObjects += OnDeselectObjects;
        RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
        RhinoDoc.UserStringChanged += OnUserStringChanged;
        Command.UndoRedo += OnUndoRedo;
        // Documents that were open before Initialize missed their NewDocument event. Their
        // sessions are created here and told a parameter changed.
        foreach (RhinoDoc document in RhinoDoc.OpenDocuments(false))
            GetSession(document).ParameterChanged();
        LiveScriptSelectionOverlay.Initialize();
    }

    /// <summary>
    /// A null document throws before the overlay is consulted. The same check is made in
    /// SetParameterOverlaysEnabled.
    /// </summary>
    public static bool AreParameterOverlaysEnabled(RhinoDoc document) =>
        LiveScriptSelectionOverlay.IsEnabled(document ?? throw new ArgumentNullException(nameof(document)));

    public static void SetParameterOverlaysEnabled(RhinoDoc document, bool enabled) =>
        LiveScriptSelectionOverlay.SetEnabled(document ?? throw new ArgumentNullException(nameof(document)), enabled);

    internal static void Publish(RhinoDoc document, Action update) =>
        GetSession(document).UpdateDefinitions(update);

    public static IReadOnlyList<LiveScriptDefinition> Definitions(RhinoDoc document) =>
        GetSession(document).GetDefinitions();

    public static string LoadError(RhinoDoc document) => GetSession(document).LoadError;

    internal static LiveScriptViewState GetViewState(RhinoDoc document) =>
        GetSession(document).Snapshot();

    public static LiveScriptGraph Graph(RhinoDoc document) => GetSession(document).GetGraph();

    public static void Attach(RhinoDoc document, Guid objectId, Guid nodeId) =>
        GetSession(document).AttachModifier(objectId, nodeId);

    public static void Detach(RhinoDoc document, Guid objectId, Guid? nodeId = null) =>
        GetSession(document).DetachModifier(objectId, nodeId);

    /// <summary>
    /// Without demanded outputs this calls ForceRun; the overload below evaluates only the named
    /// outputs.
    /// </summary>
    public static LiveScriptRunEvidence RunNow(RhinoDoc document) => GetSession(document).ForceRun();

    public static LiveScriptRunEvidence RunNow(RhinoDoc document, IReadOnlyCollection<string> demandedOutputs) =>
        GetSession(document).Evaluate(demandedOutputs);

    public static Task<LiveScriptRunEvidence> RunNowAsync(
        RhinoDoc document,
        IReadOnlyCollection<string> demandedOutputs = null) =>
        GetSession(document).EvaluateAsync(demandedOutputs);

    public static void RequestRun(RhinoDoc document) => GetSession(document).RequestRun();

    public static void BeginScriptAction(RhinoDoc document) => GetSession(document).CaptureScriptAction();

    /// <summary>
    /// Uses FindSession, so ending an action never creates a session, and a null or unknown
    /// document is a no-op.
    /// </summary>
    public static void EndScriptAction(RhinoDoc document) =>
        FindSession(document)?.ReleaseScriptAction();

    public static void CompleteScriptAction(
        RhinoDoc document,
        string cancelPath,
        string resultDirectory,
        Action<LiveScriptRunEvidence, Exception> completed) =>
        GetSession(document).OnNextCompletion(cancelPath, resultDirectory, completed);

    public static LiveScriptRunEvidence CompletePendingTableChanges(RhinoDoc document) =>
        GetSession(document).Reconcile();

    public static void PublishComputedPreviews(RhinoDoc document) =>
        GetSession(document).Publish();

    public static LiveScriptRunEvidence Status(RhinoDoc document) => GetSession(document).LastRun;

    internal static string StoreSignature(RhinoDoc document) => GetSession(document).Signature();

    public static bool IsPaused(RhinoDoc document) => GetSession(document).IsPaused;

    public static bool IsSpeedMode(RhinoDoc document) => GetSession(document).IsSpeedMode;

    public static void SetSpeedMode(RhinoDoc document, bool enabled) =>
        GetSession(document).SetSpeedMode(enabled);

    public static bool IsRunPending(RhinoDoc document) => GetSession(document).Running();

    public static void SetPaused(RhinoDoc document, bool paused) =>
        GetSession(document).SetPaused(paused);

    internal static void SetParameterValue(RhinoDoc document, string name, object value, Guid owner) =>
        GetSession(document).SetValue(name, value, owner);

    internal static void BeginParameterEdit(RhinoDoc document, string name, Guid owner) =>
        GetSession(document).BeginParameterEdit(name, owner);

    /// <summary>
    /// Like EndScriptAction, this never creates a session.
    /// </summary>
    internal static void ReleaseParameters(RhinoDoc document, Guid owner, string name = null) =>
        FindSession(document)?.ReleaseParameters(owner, name);

    internal static void NudgeView(RhinoDoc document) => GetSession(document).Notify();

    /// <summary>
    /// The overlay is deinitialized before the initialized check, so that step runs even when
    /// Initialize never did. Sessions are snapshotted and the maps cleared under the lock, while
    /// unsubscribing and disposal happen outside it.
    /// </summary>
    public static void Shutdown()
    {
        LiveScriptSelectionOverlay.Deinitialize();
        LiveScriptDocumentSession[] sessions;
        bool unsubscribeIdle;
        lock (Gate)
        {
            if (!_initialized) return;
            _initialized = false;
            sessions = Documents.Values.ToArray();
            Documents.Clear();
            Pending.Clear();
            _undoBaselines.Clear();
            // The idle handler is removed only if it was actually attached.
            unsubscribeIdle = _idleSubscribed;
            _idleSubscribed = false;
        }
        RhinoDoc.NewDocument -= OnNewDocument;
        RhinoDoc.EndOpenDocument -= OnNewDocument;
        RhinoDoc.CloseDocument -= OnCloseDocument;
        RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
        RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
        RhinoDoc.UndeleteRhinoObject -= OnDeleteRhinoObject;
        RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
        RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
        RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
        RhinoDoc.SelectObjects -= OnSelectObjects;
        RhinoDoc.DeselectObjects -= OnDeselectObjects;
        RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
        RhinoDoc.UserStringChanged -= OnUserStringChanged;
        Command.UndoRedo -= OnUndoRedo;
        if (unsubscribeIdle) RhinoApp.Idle -= OnRhinoIdle;
        foreach (LiveScriptDocumentSession session in sessions) session.Dispose();
    }

    /// <summary>
    /// Returns the existing session or creates one. Creation happens under the lock, so two threads
    /// cannot build two sessions for the same serial.
    /// </summary>
    private static LiveScriptDocumentSession GetSession(RhinoDoc document)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        RhinoDoc target = document;
        lock (Gate)
        {
            if (Documents.TryGetValue(document.RuntimeSerialNumber, out LiveScriptDocumentSession session))
                return session;
            var host = new RhinoCodeLiveScriptHost(
                document.RuntimeSerialNumber,
                () => _workspaceResolver(target));
            // The callbacks give the session access to the shared pending set without exposing it.
            session = new LiveScriptDocumentSession(
                document,
                host,
                MarkPending,
                UnmarkPending,
                IsPending,
                OnDocumentViewChanged);
            Documents.Add(document.RuntimeSerialNumber, session);
            return session;
        }
    }

    /// <summary>
    /// Never creates a session. A null document returns null.
    /// </summary>
    private static LiveScriptDocumentSession FindSession(RhinoDoc document)
    {
        if (document == null) return null;
        lock (Gate) return Documents.TryGetValue(document.RuntimeSerialNumber, out var session) ? session : null;
    }

    /// <summary>
    /// The pending entry, baseline and session are removed under the lock, and the session is
    /// disposed after the lock is released.
    /// </summary>
    internal static void DisposeSession(RhinoDoc document)
    {
        LiveScriptDocumentSession session;
        lock (Gate)
        {
            Pending.Remove(document.RuntimeSerialNumber);
            _undoBaselines.Remove(document.RuntimeSerialNumber);
            FrameworkCompatibility.remove_value(Documents, document.RuntimeSerialNumber, out session);
        }
        // The session is null when none was registered for this serial.
        session?.Dispose();
    }

    /// <summary>
    /// The first mark subscribes to Idle, and later marks before that idle only add serials. For
    /// example, marking serials 3 and 5 gives one subscription, and one idle pass runs both.
    /// </summary>
    private static void MarkPending(LiveScriptDocumentSession session)
    {
        lock (Gate)
        {
            Pending.Add(session.DocumentSerial);
            if (_idleSubscribed) return;
            _idleSubscribed = true;
            RhinoApp.Idle += OnRhinoIdle;
        }
    }

    private static void UnmarkPending(LiveScriptDocumentSession session)
    {
        lock (Gate) Pending.Remove(session.DocumentSerial);
    }

    private static bool IsPending(LiveScriptDocumentSession session)
    {
        lock (Gate) return Pending.Contains(session.DocumentSerial);
    }

    /// <summary>
    /// The handler detaches itself and clears the queue under the lock before any await. A
    /// MarkPending arriving during the runs below then subscribes again for the next idle instead
    /// of being lost.
    /// </summary>
    private static async void OnRhinoIdle(object sender, EventArgs _)
    {
        uint[] queued;
        lock (Gate)
        {
            RhinoApp.Idle -= OnRhinoIdle;
            _idleSubscribed = false;
            queued = Pending.ToArray();
            Pending.Clear();
        }
        foreach (uint serial in queued)
        {
            // Sessions are looked up again because a document may have closed since it was queued.
            // A null lookup or a missing session is skipped.
            LiveScriptDocumentSession session = FindSession(RhinoDoc.FromRuntimeSerialNumber(serial));
            if (session == null) continue;
            // Runs are awaited one after another. A failure is logged per serial, and the
            // remaining documents still run.
            try { await session.RunAtAsync(DateTime.UtcNow); }
            catch (Exception failure)
            {
                new LiveScriptLog(serial).Error("live_script_update_failed", failure);
            }
        }
    }

    /// <summary>
    /// Listeners are invoked one by one from the invocation list, so a throwing listener is logged
    /// as a warning and the rest still run.
    /// </summary>
    private static void OnDocumentViewChanged(RhinoDoc document)
    {
        if (DocumentChanged == null) return;
        foreach (Action<RhinoDoc> listener in DocumentChanged.GetInvocationList())
        {
            try { listener(document); }
            catch (Exception failure)
            {
                new LiveScriptLog(document.RuntimeSerialNumber)
                    .Report("live_script_view_failed", RavenLogLevel.Warn, failure);
            }
        }
    }

    // ---- Rhino event adapters ----
    private static void OnNewDocument(object sender, DocumentEventArgs e) => GetSession(e.Document).OnDocumentOpened();
    private static void OnCloseDocument(object sender, DocumentEventArgs e) => DisposeSession(e.Document);
    private static void OnUserStringChanged(object sender, RhinoDoc.UserStringChangedArgs e)
    {
        // While an undo or redo baseline exists for this document, user-string changes do not
        // invalidate definitions, because the reload at the end covers them.
        lock (Gate) { if (_undoBaselines.ContainsKey(e.Document.RuntimeSerialNumber)) return; }
        GetSession(e.Document).InvalidateDefinitions();
    }
    private static void OnAddRhinoObject(object sender, RhinoObjectEventArgs e)
    {
        RhinoDoc target = e.TheObject.Document;
        // A null document is checked as serial 0, and FindSession(null) then returns null. Objects
        // added to documents without a session are ignored rather than creating one.
        lock (Gate) { if (_undoBaselines.ContainsKey(target?.RuntimeSerialNumber ?? 0)) return; }
        LiveScriptDocumentSession session = FindSession(target);
        if (session == null) return;
        session.OnObjectAdded(e.TheObject);
    }
    private static void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e) => FindSession(e.TheObject.Document)?.OnObjectDeleted(e.TheObject);
    private static void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e) => FindSession(e.Document)?.OnObjectReplaced(e);
    private static void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e) => FindSession(e.Document)?.OnObjectAttributesChanged(e);
    private static void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
    {
        // Copying leaves the originals unchanged, so nothing is invalidated.
        if (e.ObjectsWillBeCopied) return;
        // Transformed objects and grip owners are grouped by document, and objects without a
        // document are dropped. For example, three objects in document 3 and one grip owner in
        // document 5 give two InvalidateObjects calls.
        foreach (var group in e.Objects.Concat(e.GripOwners).Where(static item => item.Document != null).GroupBy(static item => item.Document.RuntimeSerialNumber))
            FindSession(RhinoDoc.FromRuntimeSerialNumber(group.Key))?.InvalidateObjects(group);
    }
    private static void OnSelectObjects(object sender, RhinoObjectSelectionEventArgs e) =>
        FindSession(e.Document)?.OnSelectionChanged(e);
    /// <summary>
    /// Deselection only marks the selection as changed, while selection passes the event arguments
    /// on.
    /// </summary>
    private static void OnDeselectObjects(object sender, RhinoObjectSelectionEventArgs e) =>
        FindSession(e.Document)?.MarkSelectionChanged();
    private static void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e) =>
        FindSession(e.Document)?.MarkSelectionChanged();

    /// <summary>
    /// Begin events capture the baselines and end events replay them. Any other undo or redo phase
    /// is ignored.
    /// </summary>
    private static void OnUndoRedo(object sender, UndoRedoEventArgs e)
    {
        if (e.IsBeginUndo || e.IsBeginRedo)
        {
            lock (Gate)
            {
                // The snapshot covers every session, not only the document being undone.
                _undoBaselines = Documents.Values.ToDictionary(
                    static session => session.DocumentSerial,
                    static session => session.StoreSignature);
            }
            return;
        }
        if (!e.IsEndUndo && !e.IsEndRedo) return;
        // The map is swapped for an empty one before reloading, so events raised by Reload see no
        // baseline and are handled normally.
        Dictionary<uint, string> captured = _undoBaselines;
        _undoBaselines = new Dictionary<uint, string>();
        foreach (var entry in captured)
            FindSession(RhinoDoc.FromRuntimeSerialNumber(entry.Key))
                ?.Reload(entry.Value);
    }
}
