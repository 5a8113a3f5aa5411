/*
 * Keeps one Rhino document's Live Script definitions, object attachments, evaluation results and
 * preview geometry in step. Document events and API calls record pending work as bit flags in
 * _work and per-node changes in _changes, then hand the session to an external queue through
 * _enqueue. RunAtAsync or the synchronous entry points later drain that work in DrainWork,
 * evaluate through LiveScriptRuntime, and publish through either the preview-object publisher or
 * the fast-preview conduit. Each invalidation advances _epoch and per-attachment revision numbers,
 * so results from older runs can be told apart. The flags _isUpdating, _isEvaluating, _isBaking
 * and _isCompletingScriptAction reject overlapping operations, and UI-bound steps are marshalled
 * to the constructing thread by InvokeUi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CybeBex.LiveScript;

internal sealed class LiveScriptDocumentSession : IDisposable
{
    /// <summary>
    /// Lock taken by MarkChanged, Running and SetPaused. Monitor locks are reentrant, so SetPaused
    /// can call MarkChanged while holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Revision per (node, object) pair. Values come from the single increasing counter
    /// _nextAttachmentRevision, so every assignment is a number no pair has held before.
    /// </summary>
    private readonly Dictionary<LiveScriptInstanceKey, long> _attachmentRevisions = new();
    /// <summary>
    /// Parameter name to the control that claimed it for editing. ClaimParameter rejects a second
    /// owner, and the map is cleared whenever definitions are reloaded or rewritten.
    /// </summary>
    private readonly Dictionary<string, Guid> _parameterEditOwners = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending changes keyed by node id. A set lists the objects whose instances changed. A null
    /// value means every instance of the node is invalid, and it stays null even if AddChange later
    /// reports a single object.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<Guid>?> _changes = new();
    /// <summary>
    /// Ids of objects that arrived carrying the preview mark but are not owned by _preview.
    /// DrainWork marks them as previews and then empties the set.
    /// </summary>
    private readonly HashSet<Guid> _copiedOutputs = new();
    /// <summary>
    /// Nodes invalidated but not yet finished by a non-superseded run. They drive changed-only
    /// evaluations and widen the affected-node sets in the reconcile methods.
    /// </summary>
    private readonly HashSet<Guid> _pendingNodes = new();
    private readonly RhinoDoc _document;
    private readonly LiveScriptLog _log;
    private readonly Action<LiveScriptDocumentSession> _enqueue;
    private readonly Action<LiveScriptDocumentSession> _removePending;
    private readonly Func<LiveScriptDocumentSession, bool> _isQueued;
    private readonly Action<RhinoDoc> _notify;
    private bool _suppressObjectEvents;
    private bool _suppressSelectionEvents;
    private bool _disposed;
    /// <summary>
    /// Lazily built map from object id to attached node ids. Null means the next
    /// EnumerateAttachments call rebuilds it from the document.
    /// </summary>
    private Dictionary<Guid, IReadOnlyList<Guid>>? _attachments;
    private long _nextAttachmentRevision;
    private CancellationTokenSource? _evaluationCancellation;
    /// <summary>
    /// Idle handler scheduled by OnNextCompletion. A non-null value means a completion is pending,
    /// and Dispose unsubscribes it and fails the stored callback.
    /// </summary>
    private EventHandler? _completionIdle;
    private Action<LiveScriptRunEvidence?, Exception?>? _completionCallback;
    /// <summary>
    /// Managed thread id of the constructing thread; InvokeUi treats this thread as the UI thread.
    /// </summary>
    private readonly int _uiThreadId;

    private IReadOnlyList<LiveScriptDefinition> _definitions;
    private readonly LiveScriptRuntime _runtime;
    private readonly LiveScriptPreviewObjects _preview;
    private readonly LiveScriptFastPreviewConduit _fastPreview;
    /// <summary>
    /// Accumulated work bits. MarkChanged ORs bits in, and DrainWork takes all of them and resets
    /// the field to None.
    /// </summary>
    private Work _work = Work.None;
    private bool _isUpdating;
    private bool _isCompletingScriptAction;
    private bool _forceRunRequested;
    /// <summary>
    /// Advanced by every InvalidateNodeChangeSet call. The runtime and both preview publishers read
    /// it to tell current results from stale ones.
    /// </summary>
    private long _epoch = 1;
    /// <summary>
    /// Counts MarkChanged calls that carry Definitions or Evaluate. A run compares it before and
    /// after, to detect changes that arrived while it was executing.
    /// </summary>
    private long _changeVersion;
    private string _storeSignature = "";
    /// <summary>
    /// Cached view state. Snapshot rebuilds it on the next call after any change sets it to null.
    /// </summary>
    private LiveScriptViewState? _snapshot;
    private string? _loadError;
    private bool _isPaused;
    private bool _isSpeedMode;
    private bool _isEvaluating;
    private bool _isPublishing;
    private bool _isBaking;
    /// <summary>
    /// Earliest time RunAtAsync may process work. DateTime.MinValue means no delay.
    /// </summary>
    private DateTime _runNotBeforeUtc = DateTime.MinValue;

    internal string StoreSignature => _storeSignature;

    /// <summary>
    /// Combinable bits. Definitions makes DrainWork reload the store, Evaluate requests a graph
    /// run, Publish lets FinishOperation push geometry, and Selection resynchronises preview
    /// selection outside speed mode.
    /// </summary>
    [Flags]
    private enum Work
    {
        None = 0,
        Definitions = 1 << 0,
        Evaluate = 1 << 1,
        Publish = 1 << 2,
        Selection = 1 << 3,
        Notify = 1 << 4,
    }

    /// <summary>
    /// A failed store load still yields a usable session: the definition list is empty and the
    /// message is kept in _loadError, which the read methods later rethrow. The preview publishers
    /// receive delegates rather than values, so they always read the current epoch and definitions.
    /// </summary>
    internal LiveScriptDocumentSession(
        RhinoDoc document,
        ILiveScriptHost host,
        Action<LiveScriptDocumentSession> enqueue,
        Action<LiveScriptDocumentSession> removePending,
        Func<LiveScriptDocumentSession, bool> isQueued,
        Action<RhinoDoc> notify)
    {
        _document = document;
        DocumentSerial = document.RuntimeSerialNumber;
        _log = new LiveScriptLog(DocumentSerial);
        _enqueue = enqueue;
        _removePending = removePending;
        _isQueued = isQueued;
        _notify = notify;
        try
        {
            _definitions = LiveScriptStore.Load(document);
        }
        catch (Exception exception)
        {
            _definitions = Array.Empty<LiveScriptDefinition>();
            _loadError = exception.Message;
            _log.Error("live_script_list_load_failed", exception);
        }
        // The signature is recorded even after a failed load, so RefreshDefinitions does nothing
        // until the store actually changes.
        _storeSignature = LiveScriptStore.Signature(document);
        _uiThreadId = Environment.CurrentManagedThreadId;
        _runtime = new LiveScriptRuntime(host, DocumentSerial);
        _preview = new LiveScriptPreviewObjects(
            DocumentSerial,
            _runtime,
            PreviewEpoch,
            PreviewIds,
            IsPreviewCurrent,
            GeometryOutputForNode);
        _fastPreview = new LiveScriptFastPreviewConduit(
            DocumentSerial,
            _runtime,
            FastPreviewEpoch,
            PreviewIds,
            IsPreviewCurrent,
            GeometryOutputForNode);
    }

    /// <summary>
    /// Runtime serial of the document. IsPreviewCurrent also uses it to resolve the document again
    /// at call time.
    /// </summary>
    internal uint DocumentSerial { get; }

    /// <summary>
    /// Ignored while UpdateDefinitions runs, because that method force-reloads the definitions
    /// itself in its finally block.
    /// </summary>
    internal void InvalidateDefinitions()
    {
        if (!_isBaking) MarkChanged(Work.Definitions | Work.Notify);
    }

    /// <summary>
    /// Records a per-object change for every node attached to each object. Skipped while the
    /// session is writing attachments or previews itself.
    /// </summary>
    internal void InvalidateObjects(IEnumerable<RhinoObject> objects)
    {
        if (_suppressObjectEvents) return;
        foreach (var anchor in objects)
            foreach (var nodeId in LiveScriptStore.GetAttachments(anchor))
                AddChange(nodeId, anchor.Id);
    }

    /// <summary>
    /// Always drops the attachment cache. If the store signature still matches and no work is
    /// queued, nothing else happens. Otherwise edit claims and published preview state are
    /// discarded, and a full reload plus publish is queued.
    /// </summary>
    internal void Reload(string storeSignature)
    {
        ResetAttachments();
        if (LiveScriptStore.Signature(_document) == storeSignature && _work == Work.None) return;
        _parameterEditOwners.Clear();
        _preview.InvalidatePublishedState();
        _fastPreview.ReleaseGeometry();
        MarkChanged(Work.Definitions | Work.Publish | Work.Notify);
    }

    internal void ParameterChanged()
    {
        MarkChanged(Work.Publish | Work.Notify);
    }

    /// <summary>
    /// Merges bits, clears the snapshot and enqueues the session, all under _gate; calls after
    /// disposal are ignored. Example: MarkChanged(Evaluate | Publish) increments _changeVersion,
    /// but MarkChanged(Publish) does not.
    /// </summary>
    private void MarkChanged(Work work)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _work |= work;
            if ((work & (Work.Definitions | Work.Evaluate)) != 0) _changeVersion++;
            _snapshot = null;
            _enqueue(this);
        }
    }

    /// <summary>
    /// Queue entry point. A busy session, an opening document, or a stored not-before time later
    /// than the caller's time re-enqueues through MarkChanged(Work.None) instead of running. A
    /// pending RequestRun forces evaluation even while paused and is consumed here; otherwise the
    /// session evaluates only when not paused.
    /// </summary>
    internal async Task RunAtAsync(DateTime notBeforeUtc)
    {
        if (_disposed) return;
        if (_isCompletingScriptAction || _isBaking || _isEvaluating || _isUpdating || _document.IsOpening || _runNotBeforeUtc > notBeforeUtc)
        {
            MarkChanged(Work.None);
            return;
        }

        var forced = _forceRunRequested;
        _forceRunRequested = false;
        await ProcessWorkAsync(forced || !_isPaused, publish: true, forceRun: forced);
    }

    /// <summary>
    /// Ids of enabled nodes, copied into an array so the caller holds a fixed list.
    /// </summary>
    private IEnumerable<Guid> PreviewIds()
    {
        return _definitions.OfType<LiveScriptNodeDefinition>()
            .Where(static definition => definition.Enabled)
            .Select(static definition => definition.Id)
            .ToArray();
    }

    private string? GeometryOutputForNode(Guid nodeId)
    {
        return _definitions.OfType<LiveScriptNodeDefinition>()
            .FirstOrDefault(node => node.Id == nodeId)
            ?.GeometryOutput;
    }

    /// <summary>
    /// Resolves the document from the stored serial at call time and asks LiveScriptModifiers
    /// whether this instance key matches the current bake.
    /// </summary>
    private bool IsPreviewCurrent(LiveScriptInstanceKey key)
    {
        var document = RhinoDoc.FromRuntimeSerialNumber(DocumentSerial);
        return LiveScriptModifiers.IsCurrentBake(document, _definitions, key);
    }

    /// <summary>
    /// Runs inline on the constructing thread. From any other thread, it blocks until Rhino has run
    /// the action on the UI thread.
    /// </summary>
    private void InvokeUi(Action action)
    {
        if (Environment.CurrentManagedThreadId == _uiThreadId) action();
        else RhinoApp.InvokeAndWait(action);
    }

    /// <summary>
    /// Disposes any earlier source, installs a fresh one and sets _isEvaluating. Every call must be
    /// paired with FinishEvaluation.
    /// </summary>
    private CancellationTokenSource StartEvaluation()
    {
        _evaluationCancellation?.Dispose();
        _evaluationCancellation = new CancellationTokenSource();
        _isEvaluating = true;
        return _evaluationCancellation;
    }

    /// <summary>
    /// Clears the fields only if this source is still the current one, so an older evaluation
    /// finishing late cannot reset a newer one's state. The passed source is disposed in either
    /// case.
    /// </summary>
    private void FinishEvaluation(CancellationTokenSource source)
    {
        if (ReferenceEquals(_evaluationCancellation, source))
        {
            _evaluationCancellation = null;
            _isEvaluating = false;
        }
        source.Dispose();
    }

    private void CancelEvaluation()
    {
        _evaluationCancellation?.Cancel();
    }

    /// <summary>
    /// Succeeds when the name is free or already held by the same owner, and throws when another
    /// owner holds it.
    /// </summary>
    private void ClaimParameter(string name, Guid owner)
    {
        if (_parameterEditOwners.TryGetValue(name, out var currentOwner))
        {
            if (currentOwner != owner)
                throw new InvalidOperationException($"Parameter '{name}' is being edited in another control.");
            return;
        }
        _parameterEditOwners[name] = owner;
    }

    /// <summary>
    /// Removes every claim held by owner, or only the named one. Keys are copied to an array first
    /// because the dictionary is modified inside the loop.
    /// </summary>
    internal void ReleaseParameters(Guid owner, string? name = null)
    {
        foreach (var parameterName in _parameterEditOwners.Where(item =>
                     item.Value == owner && (name is null || item.Key == name)).Select(item => item.Key).ToArray())
            _parameterEditOwners.Remove(parameterName);
    }

    /// <summary>
    /// Builds the cache on first use from non-deleted objects with at least one attachment. Later
    /// calls return the cache until ResetAttachments clears it.
    /// </summary>
    private IEnumerable<KeyValuePair<Guid, IReadOnlyList<Guid>>> EnumerateAttachments()
    {
        _attachments ??= _document.Objects
            .Where(static item => !item.IsDeleted)
            .Select(static item => new KeyValuePair<Guid, IReadOnlyList<Guid>>(item.Id, LiveScriptStore.GetAttachments(item)))
            .Where(static item => item.Value.Count > 0)
            .ToDictionary(static item => item.Key, static item => item.Value);
        return _attachments;
    }

    /// <summary>
    /// Only an already built cache is updated; without one, the next enumeration reads the document
    /// anyway. An empty list removes the entry, so the cache keeps holding only objects that have
    /// attachments.
    /// </summary>
    private void CacheAttachments(Guid objectId, IReadOnlyList<Guid> nodeIds)
    {
        if (_attachments is null) return;
        if (nodeIds.Count == 0) _attachments.Remove(objectId);
        else _attachments[objectId] = nodeIds;
    }

    private void ResetAttachments()
    {
        _attachments = null;
    }

    private void ForgetAttachments(Guid objectId)
    {
        _attachments?.Remove(objectId);
    }

    /// <summary>
    /// Returns the stored revision, or assigns the next counter value. Example: with the counter at
    /// 4, a new key gets 5, and later calls return 5 until the key is advanced.
    /// </summary>
    private long AttachmentRevision(Guid nodeId, Guid objectId)
    {
        var key = new LiveScriptInstanceKey(nodeId, objectId);
        if (_attachmentRevisions.TryGetValue(key, out var revision)) return revision;
        revision = ++_nextAttachmentRevision;
        _attachmentRevisions[key] = revision;
        return revision;
    }

    private void AdvanceInstanceRevision(Guid nodeId, Guid objectId)
    {
        _attachmentRevisions[new LiveScriptInstanceKey(nodeId, objectId)] = ++_nextAttachmentRevision;
    }

    /// <summary>
    /// Only pairs already recorded for the node are advanced. Pairs never requested get a fresh
    /// value when AttachmentRevision first sees them.
    /// </summary>
    private void AdvanceNodeRevisions(Guid nodeId)
    {
        var keys = _attachmentRevisions.Keys.Where(key => key.NodeId == nodeId).ToArray();
        if (keys.Length == 0) return;
        foreach (var key in keys) _attachmentRevisions[key] = ++_nextAttachmentRevision;
    }

    /// <summary>
    /// A second call does nothing. The callback is detached before teardown and then invoked with
    /// OperationCanceledException, so a waiting script action is released. Exceptions from the
    /// callback are logged, not rethrown.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_completionIdle is not null) RhinoApp.Idle -= _completionIdle;
        _completionIdle = null;
        var callback = _completionCallback;
        _completionCallback = null;
        _evaluationCancellation?.Cancel();
        _evaluationCancellation?.Dispose();
        _fastPreview.Dispose();
        _preview.Dispose();
        _runtime.Dispose();
        if (callback is not null)
        {
            try { callback(null, new OperationCanceledException("The Live Script document was closed.")); }
            catch (Exception exception) { _log.Error("live_script_completion_failed", exception); }
        }
    }

    /// <summary>
    /// Runs update with object events suppressed and _isBaking set, which blocks evaluation,
    /// publishing and definition invalidation meanwhile. Whether update returns or throws, the
    /// finally block restores suppression, drops edit claims, force-reloads definitions, prunes
    /// runtime state for nodes no longer defined, and publishes without evaluating.
    /// </summary>
    internal void UpdateDefinitions(Action update)
    {
        if (_isEvaluating || _isBaking)
            throw new InvalidOperationException("Wait for the current Live Script operation to finish.");

        var oldSuppressObjectEvents = _suppressObjectEvents;
        _suppressObjectEvents = true;
        _isBaking = true;
        try
        {
            update();
        }
        finally
        {
            _isBaking = false;
            _suppressObjectEvents = oldSuppressObjectEvents;
            _parameterEditOwners.Clear();
            RefreshDefinitions(forceReload: true);
            _runtime.Prune(_definitions.OfType<LiveScriptNodeDefinition>().Select(node => node.Id));
            _preview.InvalidatePublishedState();
            ProcessWork(evaluate: false, publish: true);
        }
    }

    /// <summary>
    /// Returns a cloned list so callers cannot change session state. Throws if the latest load
    /// failed.
    /// </summary>
    internal IReadOnlyList<LiveScriptDefinition>? GetDefinitions()
    {
        RefreshDefinitions();
        if (_loadError is not null) throw new InvalidOperationException(_loadError);
        return LiveScriptJson.CloneDefinitions(_definitions);
    }

    internal string? LoadError => _loadError;
    internal LiveScriptViewState Snapshot() =>
        _snapshot ??= new LiveScriptViewState(_document, _definitions, _runtime, _epoch, _isPaused, Running(), _loadError);

    internal LiveScriptGraph GetGraph()
    {
        RefreshDefinitions();
        return _loadError is null ? BuildGraph() : throw new InvalidOperationException(_loadError);
    }

    /// <summary>
    /// Requires a known node that declares the reserved "geometry" input, and an existing
    /// non-preview object. The write happens inside an undo record with object events suppressed,
    /// so the session's own change is not reported back as an edit. Every node already on the
    /// object, plus the new one, is then invalidated as a whole. Attaching a node that is already
    /// present writes nothing but still invalidates.
    /// </summary>
    internal void AttachModifier(Guid objectId, Guid nodeId)
    {
        RefreshDefinitions();

        var node = _definitions.OfType<LiveScriptNodeDefinition>().SingleOrDefault(item => item.Id == nodeId)
                   ?? throw new ArgumentException($"Unknown Live Script node '{nodeId}'.", nameof(nodeId));
        if (!node.Inputs.Contains("geometry", StringComparer.Ordinal))
            throw new ArgumentException($"Live Script node '{nodeId}' does not declare the reserved geometry input.", nameof(nodeId));

        var anchor = _document.Objects.FindId(objectId) ?? throw new ArgumentException("The Rhino object does not exist.", nameof(objectId));
        if (LiveScriptPreviewObjects.IsPreview(anchor))
            throw new ArgumentException("Attach modifiers to the original Rhino source object; connect Live Script outputs through declared inputs.", nameof(objectId));

        var affected = new HashSet<Guid> { nodeId };
        var undoRecord = _document.BeginUndoRecord("Attach Raven Live Script");
        var oldSuppressObjectEvents = _suppressObjectEvents;
        _suppressObjectEvents = true;
        try
        {
            var current = LiveScriptStore.GetAttachments(anchor);
            affected.UnionWith(current);
            if (!current.Contains(nodeId))
            {
                var next = current.Concat(new[] { nodeId }).ToArray();
                if (!LiveScriptStore.SetAttachments(_document, anchor, next))
                    throw new InvalidOperationException("Rhino could not attach the Live Script.");
                CacheAttachments(objectId, next);
            }
        }
        finally
        {
            _suppressObjectEvents = oldSuppressObjectEvents;
            // Only a nonzero undo record serial is ended.
            if (undoRecord != 0) _document.EndUndoRecord(undoRecord);
        }
        InvalidateNodeObjectKeys(affected);
        RequestPublish();
    }

    /// <summary>
    /// A null nodeId clears every attachment on the object; otherwise only that node is removed. An
    /// object with no attachments returns before any undo record is opened. Every previously
    /// attached node is invalidated as a whole.
    /// </summary>
    internal void DetachModifier(Guid objectId, Guid? nodeId = null)
    {
        var anchor = _document.Objects.FindId(objectId) ?? throw new ArgumentException("The Rhino object does not exist.", nameof(objectId));
        var current = LiveScriptStore.GetAttachments(anchor);
        if (current.Count == 0) return;

        var undoRecord = _document.BeginUndoRecord("Detach Raven Live Script");
        var oldSuppressObjectEvents = _suppressObjectEvents;
        _suppressObjectEvents = true;
        try
        {
            var next = nodeId is null ? Array.Empty<Guid>() : current.Where(id => id != nodeId.Value).ToArray();
            if (!LiveScriptStore.SetAttachments(_document, anchor, next))
                throw new InvalidOperationException("Rhino could not detach the Live Script.");
            CacheAttachments(objectId, next);
        }
        finally
        {
            _suppressObjectEvents = oldSuppressObjectEvents;
            if (undoRecord != 0) _document.EndUndoRecord(undoRecord);
        }
        InvalidateNodeObjectKeys(current);
        RequestPublish();
    }

    internal LiveScriptRunEvidence? ForceRun() => Evaluate(null);

    /// <summary>
    /// Forced synchronous run through ProcessWork. The result is read from _runtime.LastRun
    /// afterwards.
    /// </summary>
    internal LiveScriptRunEvidence? Evaluate(IReadOnlyCollection<string>? demandedOutputs)
    {
        ProcessWork(evaluate: true, publish: true, forceRun: true, demandedOutputs: demandedOutputs);
        return _runtime.LastRun;
    }

    internal Task<LiveScriptRunEvidence?> EvaluateAsync(IReadOnlyCollection<string>? demandedOutputs = null)
    {
        return ProcessWorkAsync(evaluate: true, publish: true, forceRun: true, demandedOutputs: demandedOutputs);
    }

    /// <summary>
    /// The flag is consumed by RunAtAsync or ReconcileAsync, and makes them evaluate even while
    /// paused.
    /// </summary>
    internal void RequestRun()
    {
        _forceRunRequested = true;
        MarkChanged(Work.Evaluate | Work.Publish | Work.Notify);
    }

    /// <summary>
    /// Must precede OnNextCompletion. Fails if any other operation is active, and makes Running
    /// report true until ReleaseScriptAction.
    /// </summary>
    internal void CaptureScriptAction()
    {
        if (_isCompletingScriptAction || _isEvaluating || _isUpdating || _isBaking)
            throw new InvalidOperationException("Wait for the current Live Script operation to finish.");
        _isCompletingScriptAction = true;
        _snapshot = null;
    }

    internal void ReleaseScriptAction()
    {
        _isCompletingScriptAction = false;
        _snapshot = null;
        if (!_disposed) _notify(_document);
    }

    /// <summary>
    /// Schedules a one-shot reconcile on an Idle event when no Rhino command is running. During it,
    /// a 100 ms timer cancels evaluation once the cancel file exists or the result directory is
    /// gone. The same check before and after reconciling turns an interruption into
    /// OperationCanceledException. completed always runs on the UI thread with the evidence and
    /// failure, followed by ReleaseScriptAction.
    /// </summary>
    internal void OnNextCompletion(
        string cancelPath,
        string resultDirectory,
        Action<LiveScriptRunEvidence?, Exception?> completed)
    {
        if (!_isCompletingScriptAction)
            throw new InvalidOperationException("The Raven script action has not started.");
        if (_completionIdle is not null)
            throw new InvalidOperationException("Script completion is already scheduled.");
        _completionCallback = completed;
        TimerCallback? pollResults = null;
        _completionIdle = async (_, _) =>
        {
            // Returns while still subscribed, so the handler tries again on later Idle events
            // until the command ends.
            if (_document.IsCommandRunning) return;
            RhinoApp.Idle -= _completionIdle!;
            _completionIdle = null;
            _completionCallback = null;
            LiveScriptRunEvidence? actionEvidence = null;
            Exception? actionFailure = null;
            // CancelEvaluation may reach a source that FinishEvaluation has already disposed,
            // which throws ObjectDisposedException; the timer ignores that.
            pollResults ??= _ =>
            {
                try
                {
                    if (Interrupted())
                        CancelEvaluation();
                }
                catch (ObjectDisposedException)
                {
                }
            };
            var pollTimer = new Timer(pollResults, null, 100, 100);
            try
            {
                if (Interrupted()) throw new OperationCanceledException("Raven script action was interrupted.");
                // Evidence is captured through the callback, so completed receives it even when a
                // later failed-node check throws.
                await ReconcileAsync(evidence => actionEvidence = evidence);
                if (Interrupted()) throw new OperationCanceledException("Raven script action was interrupted.");
            }
            catch (Exception exception)
            {
                actionFailure = exception;
                _log.Error("live_script_action_failed", exception, ("document_epoch", _epoch));
            }
            finally
            {
                pollTimer.Dispose();
            }
            InvokeUi(() =>
            {
                try { completed(actionEvidence, actionFailure); }
                catch (Exception exception) { _log.Error("live_script_completion_failed", exception); }
                finally { ReleaseScriptAction(); }
            });
        };
        RhinoApp.Idle += _completionIdle;

        bool Interrupted() => File.Exists(cancelPath) || !Directory.Exists(resultDirectory);
    }

    /// <summary>
    /// Synchronous evaluation on the calling thread. With changedOnly set, only the pending nodes
    /// are passed to the runtime. Nodes leave _pendingNodes only when they reached a terminal state
    /// in a run that was not superseded.
    /// </summary>
    private LiveScriptRunEvidence EvaluateAndPublish(
        IReadOnlyCollection<string>? demandedOutputs,
        bool changedOnly = false)
    {
        if (_isEvaluating || _isPublishing || _isBaking)
            throw new InvalidOperationException("A Live Script operation is already running.");
        var geometryByNode = GeometryInputsByNode();
        var version = _changeVersion;
        _isEvaluating = true;
        try
        {
            var evidence = _runtime.Run(_definitions, _epoch, geometryByNode, CompletionEpoch, demandedOutputs,
                LiveScriptUiPump.PumpIfDue, changedOnly ? _pendingNodes.ToArray() : null);
            if (!evidence.Superseded)
                _pendingNodes.ExceptWith(evidence.Nodes.Where(IsTerminal).Select(node => node.NodeId));
            return evidence;
        }
        finally
        {
            _isEvaluating = false;
        }
        // Example: the run starts at _changeVersion 7 and an Evaluate change bumps it to 8 before
        // completion, so this returns _epoch + 1 instead of _epoch.
        long CompletionEpoch() => version == _changeVersion ? _epoch : _epoch + 1;
    }

    /// <summary>
    /// Async counterpart. It removes the session from the queue, snapshots the pending nodes before
    /// awaiting, and uses a cancellation source from StartEvaluation so that CancelEvaluation or
    /// Dispose can stop the run. UI-bound work from the runtime goes through InvokeUi.
    /// </summary>
    private async Task<LiveScriptRunEvidence> EvaluateAndPublishAsync(
        IReadOnlyCollection<string>? demandedOutputs,
        bool changedOnly = false)
    {
        _removePending(this);
        if (_isEvaluating || _isPublishing || _isBaking)
            throw new InvalidOperationException("A Live Script operation is already running.");
        var geometryByNode = GeometryInputsByNode();
        var version = _changeVersion;
        var changedNodes = _pendingNodes.ToArray();
        var source = StartEvaluation();
        try
        {
            var evidence = await _runtime.RunAsync(_definitions, _epoch, geometryByNode, CompletionEpoch,
                demandedOutputs, source.Token, null, InvokeUi, changedOnly ? changedNodes : null);
            if (!evidence.Superseded)
                _pendingNodes.ExceptWith(evidence.Nodes.Where(IsTerminal).Select(node => node.NodeId));
            return evidence;
        }
        finally
        {
            FinishEvaluation(source);
        }
        long CompletionEpoch() => version == _changeVersion ? _epoch : _epoch + 1;
    }

    /// <summary>
    /// Relies on the node states from Succeeded through Blocked being declared consecutively;
    /// reordering the enum changes which states count as finished.
    /// </summary>
    private static bool IsTerminal(LiveScriptNodeEvidence node) =>
        node.State >= LiveScriptNodeState.Succeeded && node.State <= LiveScriptNodeState.Blocked;

    /// <summary>
    /// Returns null when no changes or evaluation are pending. The affected set is computed before
    /// ProcessWork clears _changes: nodes downstream of changed nodes, joined with pending nodes,
    /// then expanded downstream again. Only failures inside that set throw.
    /// </summary>
    internal LiveScriptRunEvidence? Reconcile()
    {
        RefreshDefinitions();
        if (_loadError is not null)
            throw new InvalidOperationException(_loadError);
        if (_changes.Count == 0 && (_work & Work.Evaluate) == 0)
            return null;

        var graph = BuildGraph();
        var affectedNodes = graph.AffectedBy(_pendingNodes.Concat(graph.AffectedBy(_changes.Keys))).ToHashSet();
        ProcessWork(evaluate: true, publish: false);
        var evidence = _runtime.LastRun;
        ThrowIfAffectedNodesFailed(evidence, affectedNodes);
        if (_definitions.OfType<LiveScriptParameterDefinition>().Any(static item => item.Ui is not null))
            LiveScriptPanel.Refresh(_document);
        return evidence;
    }

    /// <summary>
    /// Async form of Reconcile. A forced run treats every graph node as affected and consumes the
    /// request flag. A missing result or a superseded run throws, the latter only after its
    /// evidence has been captured.
    /// </summary>
    private async Task ReconcileAsync(Action<LiveScriptRunEvidence> captureEvidence)
    {
        RefreshDefinitions();
        if (_loadError is not null)
            throw new InvalidOperationException(_loadError);
        var forced = _forceRunRequested;
        if (!forced && _changes.Count == 0 && (_work & Work.Evaluate) == 0) return;

        var graph = BuildGraph();
        var affectedNodes = forced ? graph.NodeIds.ToHashSet() : graph.AffectedBy(_pendingNodes.Concat(graph.AffectedBy(_changes.Keys))).ToHashSet();
        _forceRunRequested = false;
        var evidence = await ProcessWorkAsync(evaluate: true, publish: false, forceRun: forced)
                       ?? throw new InvalidOperationException("Live Script evaluation did not produce a completed run.");
        captureEvidence(evidence);
        if (evidence.Superseded) throw new OperationCanceledException("Live Script evaluation was superseded.");
        ThrowIfAffectedNodesFailed(evidence, affectedNodes);
        InvokeUi(RefreshParameterPanel);
    }

    /// <summary>
    /// Sets the Publish bit so FinishOperation publishes, provided no Definitions or Evaluate work
    /// is still queued afterwards.
    /// </summary>
    internal void Publish()
    {
        _work |= Work.Publish;
        ProcessWork(evaluate: false, publish: true);
    }

    /// <summary>
    /// Returns silently during evaluation, baking or document opening. Undo recording and redraw
    /// are switched off during the write and restored in finally. Speed mode updates the conduit
    /// instead of document objects. Failures are logged and rethrown as InvalidOperationException.
    /// </summary>
    private void PublishObjects()
    {
        if (_isEvaluating || _isBaking || _document.IsOpening) return;
        var oldSuppressObjectEvents = _suppressObjectEvents;
        _suppressObjectEvents = true;
        _isPublishing = true;
        var undoRecordingEnabled = _document.UndoRecordingEnabled;
        var redrawEnabled = _document.Views.RedrawEnabled;
        try
        {
            _document.UndoRecordingEnabled = false;
            _document.Views.RedrawEnabled = false;
            var changed = _isSpeedMode ? _fastPreview.Update(_document) : _preview.Publish(_document);
            // Restores the caller's redraw state, and forces a redraw only when the update
            // reported a change.
            _document.Views.EnableRedraw(redrawEnabled, changed, false);
        }
        catch (Exception exception)
        {
            _log.Error("live_script_preview_failed", exception, ("document_epoch", _epoch), ("speed_mode", _isSpeedMode));
            throw new InvalidOperationException("Live Script geometry publication failed: " + exception.Message, exception);
        }
        finally
        {
            _document.UndoRecordingEnabled = undoRecordingEnabled;
            // After a failure the EnableRedraw above never ran, so redraw is restored here without
            // forcing a redraw.
            if (_document.Views.RedrawEnabled != redrawEnabled) _document.Views.EnableRedraw(redrawEnabled, false, false);
            _isPublishing = false;
            _suppressObjectEvents = oldSuppressObjectEvents;
        }
    }

    /// <summary>
    /// Gathers graph diagnostics tagged with an affected node. For affected nodes in Failed or
    /// Blocked state, it also gathers their error, diagnostics and log lines. Blank lines and
    /// duplicates are dropped, and any remaining line causes a throw listing them all.
    /// </summary>
    private static void ThrowIfAffectedNodesFailed(LiveScriptRunEvidence evidence, IReadOnlyCollection<Guid> affectedNodes)
    {
        var failures = evidence.GraphDiagnostics
            .Where(diagnostic => diagnostic.NodeId is not null && affectedNodes.Contains(diagnostic.NodeId.Value))
            .Select(diagnostic => $"graph {diagnostic.Code}: {diagnostic.Message}")
            .Concat(evidence.Nodes
                .Where(node => affectedNodes.Contains(node.NodeId) && node.State is LiveScriptNodeState.Failed or LiveScriptNodeState.Blocked)
                .SelectMany(node => new[]
                {
                    node.Error is null ? null : $"node {node.NodeId} [{node.State}]: {node.Error}",
                }.Concat(node.Diagnostics.Select(diagnostic => $"node {node.NodeId} {diagnostic.Code}: {diagnostic.Message}"))
                    .Concat(node.Logs.Select(line => $"node {node.NodeId} log: {line}"))
                    .Where(static line => !string.IsNullOrWhiteSpace(line))))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (failures.Length > 0)
            throw new InvalidOperationException("Live Script failed:\n" + string.Join(Environment.NewLine, failures));
    }

    internal LiveScriptRunEvidence? LastRun => _runtime.LastRun;

    /// <summary>
    /// Change-detection string joining store signature, epoch, last completion ticks, pause and
    /// speed flags, queue membership and load error. Definitions are refreshed first, so a store
    /// edit changes the signature at once.
    /// </summary>
    internal string Signature()
    {
        RefreshDefinitions();
        var queued = _isQueued(this);
        return string.Join("|", _storeSignature, _epoch, _runtime.LastRun?.CompletedAtUtc.Ticks ?? 0,
            _isPaused, _isSpeedMode, queued, _loadError);
    }
    internal bool IsPaused => _isPaused;
    internal bool IsSpeedMode => _isSpeedMode;

    /// <summary>
    /// Enabling fills the conduit with current geometry before switching it on. Disabling switches
    /// it off and releases its native copies. A publish is then queued so document previews catch
    /// up.
    /// </summary>
    internal void SetSpeedMode(bool enabled)
    {
        if (_isSpeedMode == enabled) return;
        _isSpeedMode = enabled;
        if (enabled)
        {
            _fastPreview.Update(_document);
            _fastPreview.Enabled = true;
        }
        else
        {
            _fastPreview.Enabled = false;
            _fastPreview.ReleaseNativeCopies();
        }
        _document.Views.Redraw();
        MarkChanged(Work.Publish | Work.Notify);
    }

    /// <summary>
    /// True while an operation runs, a forced run is requested, or evaluation work is queued while
    /// not paused.
    /// </summary>
    internal bool Running()
    {
        lock (_gate)
        {
            return _isCompletingScriptAction || _isEvaluating || _isUpdating || _forceRunRequested ||
                   (!_isPaused && (_work & Work.Evaluate) != 0);
        }
    }

    /// <summary>
    /// Unpausing adds Evaluate, so changes queued while paused get evaluated.
    /// </summary>
    internal void SetPaused(bool paused)
    {
        lock (_gate)
        {
            if (_isPaused == paused) return;
            _isPaused = paused;
            if (!paused) _work |= Work.Evaluate;
            MarkChanged(Work.Publish | Work.Notify);
        }
    }

    /// <summary>
    /// Validates before touching any state. Claiming and then releasing means the write succeeds
    /// only when no other control holds the name, and the name is left unclaimed afterwards. The
    /// value is stored as JSON in the document string table inside an undo record, and definitions
    /// are then reloaded regardless of signature.
    /// </summary>
    internal void SetValue(string name, object value, Guid owner)
    {
        ValidateParameter(name, value);
        RefreshDefinitions();
        ParameterDefinition(name);
        ClaimParameter(name, owner);
        ReleaseParameters(owner, name);
        var record = _document.BeginUndoRecord("Set Raven parameter " + name);
        try { _document.Strings.SetString("Raven.LiveScripts", "parameter:" + name, LiveScriptJson.SerializeParameterValue(value)); }
        finally { if (record != 0) _document.EndUndoRecord(record); }
        RefreshDefinitions(forceReload: true);
    }

    /// <summary>
    /// Claims without writing. A later SetValue or ReleaseParameters by the same owner ends the
    /// claim.
    /// </summary>
    internal void BeginParameterEdit(string name, Guid owner)
    {
        RefreshDefinitions();
        ParameterDefinition(name);
        ClaimParameter(name, owner);
    }

    private LiveScriptParameterDefinition ParameterDefinition(string name) =>
        _definitions.OfType<LiveScriptParameterDefinition>().SingleOrDefault(item => item.Name == name)
        ?? throw new ArgumentException($"Unknown Live Script parameter '{name}'.", nameof(name));

    private static void ValidateParameter(string name, object value)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The parameter name is required.", nameof(name));
        if (!LiveScriptJson.IsJsonValue(value))
            throw new ArgumentException("A Live Script parameter must be a JSON scalar, array, or string-keyed object.", nameof(value));
    }

    /// <summary>
    /// For enabled nodes that declare the "geometry" input, collects the geometry of each live
    /// attached object, with its revision. When the modifier chain gives a predecessor, it also
    /// adds that node's id and geometry output name. Deleted or geometry-less objects are skipped,
    /// and nodes without any live object get no entry.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>> GeometryInputsByNode()
    {
        var geometryNodes = _definitions.OfType<LiveScriptNodeDefinition>().Where(item => item.Enabled)
            .Where(item => item.Inputs.Contains("geometry", StringComparer.Ordinal)).Select(item => item.Id).ToHashSet();
        if (geometryNodes.Count == 0)
            return new Dictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>>();
        var attachments = EnumerateAttachments();
        var targets = LiveScriptModifiers.ModifierPredecessors(_definitions, attachments, false);
        var nodes = _definitions.OfType<LiveScriptNodeDefinition>().GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var inputs = new Dictionary<Guid, List<LiveScriptGeometryInput>>();
        foreach (var attachment in attachments)
        {
            var attached = attachment.Value.Where(geometryNodes.Contains).ToArray();
            if (attached.Length == 0) continue;
            var anchor = _document.Objects.FindId(attachment.Key);
            var geometry = anchor is { IsDeleted: false } ? anchor.Geometry : null;
            if (geometry is null) continue;
            foreach (var nodeId in attached)
            {
                if (!inputs.TryGetValue(nodeId, out var objectInputs)) inputs[nodeId] = objectInputs = new List<LiveScriptGeometryInput>();
                var hasTarget = targets.TryGetValue(new LiveScriptInstanceKey(nodeId, anchor.Id), out var targetId);
                objectInputs.Add(new LiveScriptGeometryInput(
                    anchor.Id,
                    geometry,
                    AttachmentRevision(nodeId, anchor.Id),
                    hasTarget ? targetId : null,
                    hasTarget ? nodes[targetId].GeometryOutput : null));
            }
        }
        // Sorting by object id makes input order independent of dictionary enumeration order.
        return inputs.ToDictionary(item => item.Key, item => (IReadOnlyList<LiveScriptGeometryInput>)item.Value.OrderBy(value => value.ObjectId).ToArray());
    }

    /// <summary>
    /// If no node exposes a geometry output, no modifier edges can exist, so the graph is built
    /// without them and the attachment cache is not touched. Otherwise each node is linked to its
    /// modifier predecessor.
    /// </summary>
    private LiveScriptGraph BuildGraph()
    {
        if (!_definitions.OfType<LiveScriptNodeDefinition>().Any(static node => node.GeometryOutput is not null))
            return LiveScriptGraph.Build(_definitions, null);
        var attachments = EnumerateAttachments();
        return LiveScriptGraph.Build(_definitions,
            LiveScriptModifiers.ModifierPredecessors(_definitions, attachments, false).Select(
                static pair => new KeyValuePair<Guid, Guid>(pair.Key.NodeId, pair.Value)));
    }

    /// <summary>
    /// Sets whole-node invalidation, replacing any per-object set already recorded for these nodes.
    /// </summary>
    private void InvalidateNodeObjectKeys(IEnumerable<Guid> nodeIds)
    {
        foreach (var nodeId in nodeIds) _changes[nodeId] = null;
        ScheduleRun();
    }

    /// <summary>
    /// Adds the object to the node's set. An existing null entry is left as it is, so whole-node
    /// invalidation wins.
    /// </summary>
    private void AddChange(Guid nodeId, Guid objectId)
    {
        if (!_changes.TryGetValue(nodeId, out var objects)) _changes[nodeId] = objects = new HashSet<Guid>();
        objects?.Add(objectId);
        ScheduleRun();
    }

    /// <summary>
    /// Cancels any running async evaluation, advances the epoch, marks the nodes pending and passes
    /// them to the runtime.
    /// </summary>
    private void InvalidateNodeChangeSet(IEnumerable<Guid> nodeIds)
    {
        CancelEvaluation();
        _epoch++;
        var changedNodes = nodeIds.ToArray();
        _pendingNodes.UnionWith(changedNodes);
        _runtime.Invalidate(_epoch, changedNodes);
        _snapshot = null;
    }

    /// <summary>
    /// A zero or negative delay clears any earlier delay, so the next RunAtAsync can proceed.
    /// </summary>
    private void ScheduleRun(int delayMilliseconds = 0)
    {
        _runNotBeforeUtc = delayMilliseconds <= 0 ? DateTime.MinValue : DateTime.UtcNow.AddMilliseconds(delayMilliseconds);
        MarkChanged(Work.Evaluate | Work.Publish | Work.Notify);
    }

    private void RequestPublish()
    {
        MarkChanged(Work.Publish | Work.Notify);
    }

    internal void Notify()
    {
        MarkChanged(Work.Notify);
    }
    /// <summary>
    /// Evaluates when asked, and only if forced or Evaluate work was drained; unforced runs cover
    /// only the pending nodes. The finally block clears _isUpdating and notifies even when a step
    /// throws.
    /// </summary>
    private void ProcessWork(bool evaluate, bool publish, bool forceRun = false, IReadOnlyCollection<string>? demandedOutputs = null)
    {
        if (_isUpdating || _isEvaluating || _isBaking || _document.IsOpening)
            throw new InvalidOperationException("A Live Script operation is already running.");
        _isUpdating = true;
        try
        {
            var work = DrainWork(forceRun);
            if (evaluate && (forceRun || (work & Work.Evaluate) != 0))
            {
                if (_loadError is not null)
                    throw new InvalidOperationException(_loadError);
                EvaluateAndPublish(demandedOutputs, !forceRun);
            }
            FinishOperation(work, evaluate, publish, forceRun);
        }
        finally
        {
            _isUpdating = false;
            _snapshot = null;
            _notify(_document);
        }
    }

    /// <summary>
    /// Same pipeline spread over threads: the guard and draining run on the UI thread, evaluation
    /// is awaited, and finishing returns to the UI thread. updating records whether this call
    /// passed the guard, so only that call resets _isUpdating. Returns null when nothing was
    /// evaluated.
    /// </summary>
    private async Task<LiveScriptRunEvidence?> ProcessWorkAsync(bool evaluate, bool publish, bool forceRun = false, IReadOnlyCollection<string>? demandedOutputs = null)
    {
        LiveScriptRunEvidence? evidence = null;
        var updating = false;
        var work = Work.None;
        var shouldEvaluate = false;
        try
        {
            InvokeUi(() =>
            {
                if (_isUpdating || _isEvaluating || _isBaking || _document.IsOpening)
                    throw new InvalidOperationException("A Live Script operation is already running.");
                _isUpdating = true;
                updating = true;
                work = DrainWork(forceRun);
                if (evaluate)
                {
                    if (forceRun || (work & Work.Evaluate) != 0)
                    {
                        if (_loadError is not null)
                            throw new InvalidOperationException(_loadError);
                        shouldEvaluate = true;
                    }
                }
            });
            if (shouldEvaluate) evidence = await EvaluateAndPublishAsync(demandedOutputs, !forceRun);
            InvokeUi(() => FinishOperation(work, evaluate, publish, forceRun));
            return evidence;
        }
        finally
        {
            if (updating)
            {
                InvokeUi(() =>
                {
                    _isUpdating = false;
                    _snapshot = null;
                    _notify(_document);
                });
            }
        }
    }

    /// <summary>
    /// Turns _changes into revision bumps, one per instance for object sets and for every recorded
    /// instance of a null entry. It then invalidates those nodes and everything downstream.
    /// Example: {A: {o1}} advances (A, o1) and invalidates A and its dependents.
    /// </summary>
    private Work DrainWork(bool forceRun)
    {
        if (forceRun || (_work & Work.Definitions) != 0) RefreshDefinitions();
        if (_changes.Count > 0)
        {
            foreach (var change in _changes)
            {
                if (change.Value is null) AdvanceNodeRevisions(change.Key);
                else foreach (var objectId in change.Value) AdvanceInstanceRevision(change.Key, objectId);
            }
            InvalidateNodeChangeSet(BuildGraph().AffectedBy(_changes.Keys));
            _changes.Clear();
        }
        if (_copiedOutputs.Count > 0)
        {
            var oldSuppressObjectEvents = _suppressObjectEvents;
            _suppressObjectEvents = true;
            try
            {
                foreach (var objectId in _copiedOutputs)
                {
                    var item = _document.Objects.FindId(objectId);
                    // Previews owned by _preview are skipped, so only foreign preview-tagged
                    // objects get marked.
                    if (item is not null && !item.IsDeleted && !_preview.IsPreviewObjectId(objectId)) LiveScriptPreviewObjects.MarkPreview(_document, item);
                }
            }
            finally
            {
                _suppressObjectEvents = oldSuppressObjectEvents;
                _copiedOutputs.Clear();
            }
        }
        // _work is read after the refresh step, so work queued by RefreshDefinitions during this
        // call is returned with the rest.
        var work = _work;
        _work = Work.None;
        _removePending(this);
        return work;
    }

    /// <summary>
    /// If the caller did not evaluate but drained Evaluate work while not paused, evaluation is
    /// queued again so it is not lost. Publishing waits while Definitions or Evaluate work is
    /// queued in _work. Example: evaluate false and work Evaluate | Publish, with nothing new
    /// queued, publishes and then requeues Evaluate | Publish.
    /// </summary>
    private void FinishOperation(Work work, bool evaluate, bool publish, bool forceRun)
    {
        var requeueEvaluation = !evaluate && !_isPaused && (work & Work.Evaluate) != 0;
        if (publish && (_work & (Work.Definitions | Work.Evaluate)) == 0)
        {
            if (forceRun || (work & Work.Publish) != 0) PublishObjects();
        }
        if ((work & Work.Selection) != 0 && !_isSpeedMode) _preview.ResynchronizeSelection(_document);
        if (requeueEvaluation) MarkChanged(Work.Evaluate | Work.Publish);
    }

    /// <summary>
    /// Reloads only when forced or the store signature changed. The signature is stored before
    /// loading, so a failed load keeps the old definitions and is not retried until the store
    /// changes or a reload is forced. After a successful load, changed nodes and their dependents
    /// are invalidated and a run is scheduled; a publish is always queued.
    /// </summary>
    private void RefreshDefinitions(bool forceReload = false)
    {
        var signature = LiveScriptStore.Signature(_document);
        if (!forceReload && signature == _storeSignature) return;
        var old = _definitions;
        _storeSignature = signature;
        try
        {
            _definitions = LiveScriptStore.Load(_document);
            _loadError = null;
        }
        catch (Exception exception)
        {
            _loadError = exception.Message;
            MarkChanged(Work.Notify);
            _log.Error("live_script_list_load_failed", exception);
            return;
        }
        var changed = LiveScriptChangeSet.Compute(old, _definitions);
        if (changed.Count > 0)
        {
            InvalidateNodeChangeSet(BuildGraph().AffectedBy(changed));
            ScheduleRun();
        }
        RequestPublish();
    }

    /// <summary>
    /// A preview-marked object that _preview does not own is recorded for marking in DrainWork,
    /// except while its document is opening. Other objects refresh the cache and invalidate their
    /// instance for each attached node.
    /// </summary>
    internal void OnObjectAdded(RhinoObject anchor)
    {
        if (_suppressObjectEvents) return;
        if (LiveScriptPreviewObjects.IsPreview(anchor))
        {
            if (!_preview.IsPreviewObjectId(anchor.Id))
            {
                var document = anchor.Document;
                if (document is not null && !document.IsOpening)
                {
                    _copiedOutputs.Add(anchor.Id);
                    RequestPublish();
                }
            }
            return;
        }
        var nodes = LiveScriptStore.GetAttachments(anchor);
        CacheAttachments(anchor.Id, nodes);
        foreach (var nodeId in nodes)
            AddChange(nodeId, anchor.Id);
    }

    /// <summary>
    /// Deleting a preview discards the published state before republishing. For other objects, the
    /// cache entry is dropped when the object is flagged deleted and refreshed otherwise, and each
    /// attached node's instance is invalidated.
    /// </summary>
    internal void OnObjectDeleted(RhinoObject anchor)
    {
        if (_suppressObjectEvents || anchor.Document is null) return;
        if (LiveScriptPreviewObjects.IsPreview(anchor)) { _preview.InvalidatePublishedState(); RequestPublish(); return; }
        var nodes = LiveScriptStore.GetAttachments(anchor);
        if (anchor.IsDeleted)
            ForgetAttachments(anchor.Id);
        else
            CacheAttachments(anchor.Id, nodes);
        foreach (var nodeId in nodes)
            AddChange(nodeId, anchor.Id);
        RequestPublish();
    }

    /// <summary>
    /// Invalidates the instance for every node attached before or after the replace, each node
    /// once.
    /// </summary>
    internal void OnObjectReplaced(RhinoReplaceObjectEventArgs e)
    {
        if (_suppressObjectEvents) return;
        var oldNodes = LiveScriptStore.GetAttachments(e.OldRhinoObject);
        var newNodes = LiveScriptStore.GetAttachments(e.NewRhinoObject);
        CacheAttachments(e.ObjectId, newNodes);
        foreach (var nodeId in oldNodes.Concat(newNodes).Distinct())
            AddChange(nodeId, e.ObjectId);
        RequestPublish();
    }

    internal void OnObjectAttributesChanged(RhinoModifyObjectAttributesEventArgs e)
    {
        if (_suppressObjectEvents) return;
        // The previous list comes from the old attributes' user string, so a change to the
        // attachment list itself can be detected.
        var old = LiveScriptStore.ParseAttachments(e.OldAttributes.GetUserString("Raven.LiveScriptIds"));
        var current = LiveScriptStore.GetAttachments(e.RhinoObject);
        if (old.SequenceEqual(current))
        {
            if (current.Count > 0) RequestPublish();
            return;
        }
        CacheAttachments(e.RhinoObject.Id, current);
        foreach (var nodeId in old.Concat(current).Distinct())
            AddChange(nodeId, e.RhinoObject.Id);
        RequestPublish();
    }

    /// <summary>
    /// Redirects a selection of previews to their source objects: each live source is selected if
    /// needed, and its previews are deselected. Selection events are suppressed meanwhile, so the
    /// resulting events do not re-enter. Previews without a key or object id are ignored.
    /// </summary>
    internal void OnSelectionChanged(RhinoObjectSelectionEventArgs e)
    {
        if (_suppressSelectionEvents || !e.Selected) return;
        var selected = e.RhinoObjects.Where(LiveScriptPreviewObjects.IsPreview)
            .Select(item => LiveScriptPreviewObjects.TryGetKey(item, out var key) ? (preview: item, key.ObjectId) : default)
            .Where(item => item.preview is not null && item.ObjectId != Guid.Empty).ToArray();
        if (selected.Length == 0) { MarkSelectionChanged(); return; }
        var anySelected = false;
        _suppressSelectionEvents = true;
        try
        {
            foreach (var group in selected.GroupBy(item => item.ObjectId))
            {
                var anchor = e.Document.Objects.FindId(group.Key);
                if (anchor is null || anchor.IsDeleted) continue;
                // A group whose source is unselected and cannot be selected is skipped, leaving
                // its previews selected.
                if (anchor.IsSelected(false) == 0 && !e.Document.Objects.Select(anchor.Id, true, true)) continue;
                foreach (var preview in group) preview.preview!.Select(false);
                anySelected = true;
            }
        }
        finally { _suppressSelectionEvents = false; }
        MarkSelectionChanged();
        // Redraws only when at least one source object ended up selected.
        if (anySelected) e.Document.Views.Redraw();
    }

    internal void MarkSelectionChanged()
    {
        if (_suppressSelectionEvents) return;
        MarkChanged(Work.Selection | Work.Notify);
    }

    /// <summary>
    /// Discards queued changes, stray previews and pending nodes, leaves only Publish and Notify
    /// queued, and enqueues again through MarkChanged.
    /// </summary>
    internal void OnDocumentOpened()
    {
        RefreshDefinitions();
        _removePending(this);
        _changes.Clear();
        _copiedOutputs.Clear();
        _pendingNodes.Clear();
        _work = Work.Publish | Work.Notify;
        MarkChanged(Work.None);
    }

    /// <summary>
    /// Both epoch delegates read the same counter, so the document preview and the conduit judge
    /// currency identically.
    /// </summary>
    private long PreviewEpoch() => _epoch;

    private long FastPreviewEpoch() => _epoch;

    /// <summary>
    /// Same check as at the end of Reconcile, wrapped so it can be passed to InvokeUi.
    /// </summary>
    private void RefreshParameterPanel()
    {
        if (_definitions.OfType<LiveScriptParameterDefinition>().Any(static item => item.Ui is not null))
            LiveScriptPanel.Refresh(_document);
    }
}
