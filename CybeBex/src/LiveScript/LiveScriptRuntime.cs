/*
 * Runs a graph of script nodes through a host that compiles them, and keeps compiled scripts,
 * per-object successful results, output views and value revisions between runs. RunAsyncCore
 * builds the graph and picks the required nodes. It walks the graph level by level, preparing each
 * node's inputs from values produced earlier in the same run and from attached geometry, then
 * executes the node or replays it from cache. Per-object results are joined into one node result,
 * and its cache updates and output view are applied under _gate only while the run is still
 * current. Node evidence replaces the stored evidence only for runs that were not superseded. The
 * preview and output queries check that evidence's epoch and state before exposing cached values.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace CybeBex.LiveScript;

public sealed class LiveScriptRuntime : IDisposable
{
    /// <summary>
    /// Guards every dictionary below, plus LastRun and _evidence, because background node execution
    /// and host queries can reach them from other threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly ILiveScriptHost _host;
    private readonly LiveScriptLog _log;
    /// <summary>
    /// Compiled script per node id, reused while SourceKey matches the node's definition hash;
    /// replaced and pruned entries have their script disposed.
    /// </summary>
    private readonly Dictionary<Guid, CompiledEntry> _compiled = new();
    /// <summary>
    /// Last committed output set per node, read by TryGetCurrentOutput and VisitCurrentOutputs. For
    /// multi-object nodes it holds the joined list outputs, and JoinInstanceResults replays it when
    /// the combined execution key still matches.
    /// </summary>
    private readonly Dictionary<Guid, OutputView> _outputViews = new();
    /// <summary>
    /// Last successful result per node and object pair, with Guid.Empty as the object for nodes
    /// without a geometry input. The cache owns the output snapshots, so every replacement or
    /// removal disposes the old ones.
    /// </summary>
    private readonly Dictionary<LiveScriptInstanceKey, CachedResult> _successfulInstances = new();
    /// <summary>
    /// Parameter name to fingerprint and revision. An unchanged fingerprint keeps the old revision,
    /// so unchanged parameters leave downstream execution keys alone.
    /// </summary>
    private readonly Dictionary<string, ParameterRevision> _parameters = new(StringComparer.Ordinal);
    /// <summary>
    /// Same scheme as _parameters, keyed by producer node, object and output name, so an output
    /// that fingerprints the same keeps its revision across runs.
    /// </summary>
    private readonly Dictionary<OutputRevisionKey, OutputRevision> _outputRevisions = new();
    /// <summary>
    /// Node evidence of the last committed run. Invalidate and Prune patch it, and Commit replaces
    /// it as a whole.
    /// </summary>
    private Dictionary<Guid, LiveScriptNodeEvidence> _evidence = [];
    /// <summary>
    /// One counter shared by parameter, output and fresh revisions, always incremented under _gate,
    /// so revisions never repeat across the three kinds.
    /// </summary>
    private long _nextValueRevision;
    private bool _disposed;

    public LiveScriptRuntime(ILiveScriptHost host)
        : this(host, null)
    {
    }

    /// <summary>
    /// The serial only configures the log; the public constructor passes null.
    /// </summary>
    internal LiveScriptRuntime(ILiveScriptHost host, uint? documentSerial)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _log = new LiveScriptLog(documentSerial);
    }

    /// <summary>
    /// Set only by Commit, which runs for non-superseded runs; Prune rewrites its node list and
    /// Dispose clears it.
    /// </summary>
    public LiveScriptRunEvidence? LastRun { get; private set; }

    /// <summary>
    /// Returns a sorted array so callers can enumerate it after _gate is released.
    /// </summary>
    public IReadOnlyList<LiveScriptNodeEvidence> NodeEvidence()
    {
        lock (_gate)
            return _evidence.Values.OrderBy(static value => value.NodeId).ToArray();
    }

    /// <summary>
    /// Collects geometry from every cached instance of the node in object-id order, duplicating
    /// each piece so the cached snapshots are never handed out, and drops null duplicates. Returns
    /// empty when nothing is cached for the node; otherwise stale tells whether the evidence is
    /// from another epoch, not successful, or already flagged stale.
    /// </summary>
    public IReadOnlyList<Rhino.Geometry.GeometryBase> PreviewGeometry(Guid nodeId,
        long currentDocumentEpoch, out bool stale)
    {
        lock (_gate)
        {
            if (!TryEvidenceFreshness(nodeId, currentDocumentEpoch, out stale))
                return [];
            return _successfulInstances
                .Where(entry => entry.Key.NodeId == nodeId)
                .OrderBy(static entry => entry.Key.ObjectId)
                .SelectMany(static entry => entry.Value.Outputs.Values)
                .SelectMany(static output => ValueSnapshots.GeometryObjects(output.Value))
                .Select(static geometry => geometry.Duplicate())
                .Where(static geometry => geometry is not null)
                .ToArray();
        }
    }

    /// <summary>
    /// Object ids with a cached successful result for the node, sorted; Guid.Empty appears for a
    /// node without a geometry input.
    /// </summary>
    internal IReadOnlyList<Guid> CachedObjects(Guid nodeId)
    {
        lock (_gate)
            return _successfulInstances.Keys
                .Where(key => key.NodeId == nodeId)
                .Select(static key => key.ObjectId)
                .OrderBy(static key => key)
                .ToArray();
    }

    /// <summary>
    /// Returns the fingerprint that produced the cached result for the pair, or null when nothing
    /// is cached.
    /// </summary>
    internal string? CachedExecutionKey(Guid nodeId, Guid objectId)
    {
        lock (_gate)
            return _successfulInstances.TryGetValue(
                new LiveScriptInstanceKey(nodeId, objectId), out CachedResult? cached)
                ? cached.ExecutionKey
                : null;
    }

    /// <summary>
    /// Same freshness rule as PreviewGeometry, but reads one object's cached result and, when
    /// geometryOutput is given, only the output with that ordinal name.
    /// </summary>
    internal IReadOnlyList<Rhino.Geometry.GeometryBase> InstanceGeometryPreview(Guid nodeId,
        Guid objectId, long currentDocumentEpoch, out bool stale, string? geometryOutput = null)
    {
        lock (_gate)
        {
            if (!TryEvidenceFreshness(nodeId, currentDocumentEpoch, out stale) ||
                !_successfulInstances.TryGetValue(new LiveScriptInstanceKey(nodeId, objectId),
                    out CachedResult? cached))
                return [];
            return cached.Outputs.Values
                .Where(output => geometryOutput is null ||
                                 string.Equals(output.Name, geometryOutput,
                                     StringComparison.Ordinal))
                .SelectMany(static output => ValueSnapshots.GeometryObjects(output.Value))
                .Select(static geometry => geometry.Duplicate())
                .Where(static geometry => geometry is not null)
                .ToArray();
        }
    }

    /// <summary>
    /// Caller must hold _gate. Returns false only when no instance of the node is cached. Otherwise
    /// stale is true when evidence is missing, belongs to another epoch, is neither Succeeded nor
    /// Cached, or carries PreviewIsStale. Example: evidence stamped epoch 4 and queried with epoch
    /// 5 returns true with stale set.
    /// </summary>
    private bool TryEvidenceFreshness(Guid nodeId, long currentDocumentEpoch, out bool stale)
    {
        stale = false;
        if (!HasSuccessfulInstance(nodeId))
            return false;
        bool current = _evidence.TryGetValue(nodeId, out LiveScriptNodeEvidence? evidence) &&
            evidence.DocumentEpoch == currentDocumentEpoch &&
            evidence.State is LiveScriptNodeState.Succeeded or LiveScriptNodeState.Cached;
        // The right side is evaluated only when current is true, which implies evidence was found,
        // so the null-forgiving access holds.
        stale = !current || evidence!.PreviewIsStale;
        return true;
    }

    /// <summary>
    /// Linear scan over all cache keys; caller must hold _gate.
    /// </summary>
    private bool HasSuccessfulInstance(Guid nodeId) =>
        _successfulInstances.Keys.Any(key => key.NodeId == nodeId);

    /// <summary>
    /// Succeeds only when the node's evidence is for currentDocumentEpoch and is Succeeded or
    /// Cached, and its output view holds the named output. The final value and the result both come
    /// from ValueSnapshots.TryCreate, not from the cached object directly.
    /// </summary>
    public bool TryGetCurrentOutput(Guid nodeId, string outputName,
        long currentDocumentEpoch, out object? value)
    {
        lock (_gate)
        {
            value = null;
            if (!_evidence.TryGetValue(nodeId, out LiveScriptNodeEvidence? evidence) ||
                evidence.DocumentEpoch != currentDocumentEpoch ||
                evidence.State is not (LiveScriptNodeState.Succeeded or LiveScriptNodeState.Cached) ||
                !_outputViews.TryGetValue(nodeId, out OutputView? view) ||
                !view.Outputs.TryGetValue(outputName, out LiveScriptValueEvidence? output))
                return false;
            return ValueSnapshots.TryCreate(output.Value, out value, out _);
        }
    }

    /// <summary>
    /// Visits outputs of current, successful nodes in node-id order and then ordinal output-name
    /// order, so the visit order is the same for the same state. The callback runs while _gate is
    /// held.
    /// </summary>
    internal void VisitCurrentOutputs(long currentDocumentEpoch,
        Action<LiveScriptValueEvidence> visit)
    {
        lock (_gate)
        {
            foreach ((Guid nodeId, OutputView view) in _outputViews.OrderBy(static entry => entry.Key))
            {
                if (!_evidence.TryGetValue(nodeId, out LiveScriptNodeEvidence? evidence) ||
                    evidence.DocumentEpoch != currentDocumentEpoch ||
                    evidence.State is not (LiveScriptNodeState.Succeeded or LiveScriptNodeState.Cached))
                    continue;
                foreach (LiveScriptValueEvidence output in view.Outputs.Values
                             .OrderBy(static output => output.Name, StringComparer.Ordinal))
                    visit(output);
            }
        }
    }

    /// <summary>
    /// Marks the listed nodes Dirty at the new epoch and carries every other Succeeded or Cached
    /// node forward to that epoch, so their previews and outputs stay current without a rerun.
    /// Unlisted nodes in other states keep their old epoch, so the freshness checks treat them as
    /// not current.
    /// </summary>
    public void Invalidate(long documentEpoch, IEnumerable<Guid> nodeIds)
    {
        if (nodeIds is null) throw new ArgumentNullException(nameof(nodeIds));
        lock (_gate)
        {
            // Duplicate ids collapse here, and listed ids with no prior evidence still get Dirty
            // evidence.
            HashSet<Guid> invalid = nodeIds.ToHashSet();
            // The keys are copied to an array because the loop assigns into _evidence.
            foreach (Guid nodeId in _evidence.Keys.Where(id => !invalid.Contains(id)).ToArray())
            {
                LiveScriptNodeEvidence evidence = _evidence[nodeId];
                // Only inputs and outputs recorded in the evidence are re-stamped; the cached
                // values they describe are not touched.
                if (evidence.State is LiveScriptNodeState.Succeeded or LiveScriptNodeState.Cached)
                    _evidence[nodeId] = evidence with
                    {
                        DocumentEpoch = documentEpoch,
                        Inputs = evidence.Inputs.Select(input => input with { DocumentEpoch = documentEpoch }).ToArray(),
                        Outputs = evidence.Outputs.Select(output => output with { DocumentEpoch = documentEpoch }).ToArray(),
                    };
            }
            foreach (Guid nodeId in invalid)
            {
                // A dirty node keeps its previous error text, and it is flagged stale while any of
                // its instances is still cached, so previews can show the old result as stale.
                LiveScriptNodeEvidence? prior = _evidence.TryGetValue(nodeId, out LiveScriptNodeEvidence? value) ? value : null;
                _evidence[nodeId] = Evidence(nodeId, LiveScriptNodeState.Dirty, documentEpoch) with
                {
                    PreviewIsStale = HasSuccessfulInstance(nodeId), Error = prior?.Error,
                };
            }
        }
    }

    /// <summary>
    /// Runs one synchronous document turn on the Rhino thread. A mixed Raven/geometry graph can
    /// therefore be requested or evaluated from test, embedded, and ravencode scripts without a
    /// cross-language event loop bridge.
    /// </summary>
    public LiveScriptRunEvidence Run(
        IReadOnlyList<LiveScriptDefinition> definitions,
        long documentEpoch,
        IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>>? geometryInputs = null,
        Func<long>? currentEpoch = null,
        IReadOnlyCollection<string>? demandedOutputs = null,
        Action? yieldBetweenNodes = null,
        IReadOnlyCollection<Guid>? demandedNodeIds = null) =>
        RunAsync(definitions, documentEpoch, geometryInputs, currentEpoch, demandedOutputs,
            CancellationToken.None, yieldBetweenNodes, null, demandedNodeIds, false)
            .GetAwaiter().GetResult();

    /// <summary>
    /// Runs the graph with non-blocking background nodes. UI hosts should await this off the UI
    /// thread; separate event-driven runs may later interleave if they remain epoch-current.
    /// </summary>
    // CA1068 wants the CancellationToken last; this public signature keeps its established order.
#pragma warning disable CA1068
    public Task<LiveScriptRunEvidence> RunAsync(
        IReadOnlyList<LiveScriptDefinition> definitions,
        long documentEpoch,
        IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>>? geometryInputs = null,
        Func<long>? currentEpoch = null,
        IReadOnlyCollection<string>? demandedOutputs = null,
        CancellationToken cancellationToken = default,
        Action? yieldBetweenNodes = null,
        Action<Action>? invokeOnMainThread = null,
        IReadOnlyCollection<Guid>? demandedNodeIds = null) =>
        RunAsync(definitions, documentEpoch, geometryInputs, currentEpoch, demandedOutputs,
            cancellationToken, yieldBetweenNodes, invokeOnMainThread, demandedNodeIds, true);
#pragma warning restore CA1068

    /// <summary>
    /// Wraps RunAsyncCore with a run id and stopwatch, so any exception is logged with the run id,
    /// epoch and elapsed milliseconds and then rethrown. allowBackground is false only for the
    /// synchronous Run, which blocks on this task.
    /// </summary>
    private async Task<LiveScriptRunEvidence> RunAsync(
        IReadOnlyList<LiveScriptDefinition> definitions,
        long documentEpoch,
        IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>>? geometryInputs,
        Func<long>? currentEpoch,
        IReadOnlyCollection<string>? demandedOutputs,
        CancellationToken cancellationToken,
        Action? yieldBetweenNodes,
        Action<Action>? invokeOnMainThread,
        IReadOnlyCollection<Guid>? demandedNodeIds,
        bool allowBackground)
    {
        // The "N" format gives 32 hex digits without hyphens.
        string runId = Guid.NewGuid().ToString("N");
        var runtimeStopwatch = Stopwatch.StartNew();
        try
        {
            return await RunAsyncCore(runId, definitions, documentEpoch, geometryInputs, currentEpoch,
                demandedOutputs, cancellationToken, yieldBetweenNodes, invokeOnMainThread,
                demandedNodeIds, allowBackground);
        }
        catch (Exception exception)
        {
            _log.Error("live_script_run_aborted", exception,
                ("run_id", runId),
                ("document_epoch", documentEpoch),
                ("duration_ms", runtimeStopwatch.Elapsed.TotalMilliseconds));
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Stages: validate, build the graph, choose the required nodes, pre-fill evidence for
    /// disabled, deferred and cyclic nodes, then execute level by level. Within a level, foreground
    /// nodes run in list order and background nodes run concurrently, and the results are applied
    /// in node-id order. Required nodes the run never reached become Dirty when it was superseded,
    /// and only a non-superseded run is committed.
    /// </summary>
    private async Task<LiveScriptRunEvidence> RunAsyncCore(
        string runId,
        IReadOnlyList<LiveScriptDefinition> definitions,
        long documentEpoch,
        IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>>? geometryInputs,
        Func<long>? currentEpoch,
        IReadOnlyCollection<string>? demandedOutputs,
        CancellationToken cancellationToken,
        Action? yieldBetweenNodes,
        Action<Action>? invokeOnMainThread,
        IReadOnlyCollection<Guid>? demandedNodeIds,
        bool allowBackground)
    {
        ThrowIfDisposed();
        if (definitions is null) throw new ArgumentNullException(nameof(definitions));
        // A null geometryInputs argument behaves as if nothing is attached.
        IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>> attached =
            geometryInputs ?? new Dictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>>();
        // Without an epoch source, only cancellation can supersede the run.
        currentEpoch ??= () => documentEpoch;
        DateTime startedAt = DateTime.UtcNow;
        // Each attached input naming a predecessor adds a pair of the attached node id and the
        // predecessor id to the graph build. This accounts for modifier chains that pass geometry
        // through the instance cache rather than through named values.
        LiveScriptGraph graph = LiveScriptGraph.Build(definitions,
            attached.SelectMany(pair => pair.Value.Where(static input => input.PredecessorId.HasValue)
                .Select(input => new KeyValuePair<Guid, Guid>(pair.Key, input.PredecessorId!.Value))));
        HashSet<Guid> enabled = graph.NodeIds.Where(id => graph.Node(id).Enabled).ToHashSet();
        // demandedNodeIds takes precedence over demandedOutputs; with neither, every enabled node
        // is required. Example: when both are given, only demandedNodeIds is used.
        IReadOnlyCollection<Guid> requiredNodeIds = demandedNodeIds is not null
            ? graph.RequiredForNodes(demandedNodeIds).ToHashSet()
            : demandedOutputs is null ? enabled
                : graph.RequiredForOutputs(demandedOutputs).ToHashSet();
        // The synchronous path cannot await background work, so it checks up front and throws
        // before any node executes.
        if (!allowBackground)
        {
            string[] backgroundNodes = requiredNodeIds.Select(graph.Node).Where(static node => node.Enabled && node.Execution == "background")
                .OrderBy(static node => node.Id).Select(static node => node.Id.ToString("D")).ToArray();
            if (backgroundNodes.Length > 0)
                throw new InvalidOperationException(
                    "This graph requires asynchronous execution because it includes background nodes: " +
                    string.Join(", ", backgroundNodes) +
                    ". In ravencode scripts, use RhinoLiveScriptOrchestrator.RequestRun(doc); Raven awaits the graph and returns its results. In .NET UI hosts, await RunAsync or RunNowAsync without blocking the UI thread. No nodes were executed by this synchronous call.");
        }
        // Pruning runs before execution, so caches and evidence of nodes no longer defined are
        // dropped even when this run is later superseded.
        Prune(definitions.OfType<LiveScriptNodeDefinition>().Select(static node => node.Id));
        var runEvidence = new Dictionary<Guid, LiveScriptNodeEvidence>();
        // Parameters are bound to the document epoch of this run.
        var available = new Dictionary<string, LiveScriptValueEvidence>(StringComparer.Ordinal);
        // A parameter keeps the same revision while its fingerprint is unchanged; its producer id
        // is null because no node produced it.
        foreach (KeyValuePair<string, object?> parameter in graph.Parameters)
        {
            long revision = ParameterRevisionFor(parameter.Key, parameter.Value);
            available[parameter.Key] = new LiveScriptValueEvidence(
                parameter.Key, parameter.Value, null, revision, documentEpoch);
        }
        // Disabled definitions with an empty id get no evidence.
        foreach (LiveScriptNodeDefinition disabled in definitions.OfType<LiveScriptNodeDefinition>().Where(static node => !node.Enabled && node.Id != Guid.Empty))
            runEvidence[disabled.Id] = Evidence(disabled.Id, LiveScriptNodeState.Disabled, documentEpoch);
        // Enabled nodes not required this turn keep their previous evidence when specific nodes
        // were demanded, so a partial run does not erase them; otherwise they are reported
        // Deferred.
        foreach (Guid nodeId in enabled.Except(requiredNodeIds))
            lock (_gate) runEvidence[nodeId] = demandedNodeIds is not null && _evidence.TryGetValue(nodeId, out LiveScriptNodeEvidence? priorEvidence)
                ? priorEvidence
                : Evidence(nodeId, LiveScriptNodeState.Deferred, documentEpoch);
        // Nodes in a cycle get Blocked evidence up front; if they also appear in a level, their
        // diagnostics block them there again.
        foreach (Guid nodeId in requiredNodeIds.Where(id =>
                     graph.DiagnosticsFor(id).Any(static diagnostic => diagnostic.Code == "cycle")))
        {
            runEvidence[nodeId] = Blocked(nodeId, documentEpoch, graph.DiagnosticsFor(nodeId));
        }
        // Epoch and cancellation are checked before each level and each node. Once either changes,
        // no further node is scheduled, and the unreached required nodes are later marked Dirty.
        foreach (IReadOnlyList<Guid> level in graph.Levels)
        {
            if (currentEpoch() != documentEpoch || cancellationToken.IsCancellationRequested) break;
            var nodes = new List<LiveScriptRuntime.NodeExecution>(level.Count);
            var backgroundTasks = new List<Task<LiveScriptRuntime.NodeExecution>>();
            foreach (Guid nodeId in level)
            {
                if (currentEpoch() != documentEpoch || cancellationToken.IsCancellationRequested) break;
                if (!requiredNodeIds.Contains(nodeId)) continue;
                IReadOnlyList<LiveScriptDiagnostic> diagnostics = graph.DiagnosticsFor(nodeId);
                // Any diagnostic blocks the node, not only a cycle.
                if (diagnostics.Count > 0)
                {
                    runEvidence[nodeId] = Blocked(nodeId, documentEpoch, diagnostics);
                    continue;
                }
                LiveScriptNodeDefinition node = graph.Node(nodeId);
                // Background nodes are started and not awaited here, so several of them in one
                // level can overlap with the foreground nodes that follow.
                if (node.Execution == "background")
                {
                    backgroundTasks.Add(ExecuteAsync(node, available, attached, documentEpoch,
                        cancellationToken, invokeOnMainThread));
                    continue;
                }
                // With an invoker, foreground work is marshalled through it. The lambda assigns
                // result, so the invoker must run it before returning; otherwise the next line
                // throws.
                LiveScriptRuntime.NodeExecution? result = null;
                if (invokeOnMainThread is null)
                    result = ExecuteNodeAcrossGeometryInputs(node, available, attached, documentEpoch);
                else
                    invokeOnMainThread(() => result =
                        ExecuteNodeAcrossGeometryInputs(node, available, attached, documentEpoch));
                nodes.Add(result ?? throw new InvalidOperationException("The Rhino execution lane did not return a result."));
                // The yield hook runs after each foreground node only.
                yieldBetweenNodes?.Invoke();
            }
            // Every background node of the level is awaited before any result is applied, so the
            // next level sees all of this level's outputs.
            if (backgroundTasks.Count > 0)
                nodes.AddRange(await Task.WhenAll(backgroundTasks));
            // Results are applied in node-id order, so two nodes writing the same output name
            // resolve the same way every run. Example: with the same output name on ids A < B, B's
            // value stays in available.
            foreach (LiveScriptRuntime.NodeExecution result in nodes.OrderBy(static step => step.Prepared.Node.Id))
            {
                runEvidence[result.Prepared.Node.Id] = result.Evidence;
                // A failed result, or any result arriving after the epoch changed or cancellation
                // was requested, has its pending cache snapshots disposed and publishes no
                // outputs.
                if (!result.Succeeded || currentEpoch() != documentEpoch || cancellationToken.IsCancellationRequested)
                {
                    DisposeOutputs(new[] { result });
                    continue;
                }
                // Snapshot evidence only after the Rhino-thread output transform commits; a
                // cancellation after compilation or a validation failure leaves it untouched.
                lock (_gate)
                {
                    // The cache owns its snapshots, so the replaced entry's outputs are disposed
                    // before the new entry is stored.
                    foreach (LiveScriptRuntime.InstanceCacheUpdate update in result.InstanceCacheUpdates)
                    {
                        // This lane is exclusively visited by the Rhino thread; the lock guards the
                        // atomic successful-result handoff for test/direct synchronous callers.
                        if (_successfulInstances.TryGetValue(update.Key, out CachedResult? previous))
                            ValueSnapshots.Dispose(
                                previous.Outputs.Values.Select(static output => output.Value));
                        _successfulInstances[update.Key] = update.Result;
                    }
                    // A null view, as returned when JoinInstanceResults replays the stored view,
                    // leaves the existing view in place.
                    if (result.OutputView is not null) _outputViews[result.Prepared.Node.Id] = result.OutputView;
                }
                // Outputs become inputs, by name, for the nodes in later levels.
                foreach (KeyValuePair<string, LiveScriptValueEvidence> output in result.Outputs)
                    available[output.Key] = output.Value;
            }
        }
        // Re-checked after the loop, because a change during the last level also supersedes the
        // run.
        bool superseded = currentEpoch() != documentEpoch || cancellationToken.IsCancellationRequested;
        if (superseded)
        {
            // Required nodes that this superseded run never reached are reported dirty.
            foreach (LiveScriptNodeDefinition node in definitions.OfType<LiveScriptNodeDefinition>().Where(node =>
                         node.Enabled && requiredNodeIds.Contains(node.Id) && !runEvidence.ContainsKey(node.Id)))
                runEvidence[node.Id] = Evidence(node.Id, LiveScriptNodeState.Dirty, documentEpoch) with
                {
                    Error = "Run superseded by a newer document epoch.",
                };
        }
        // The run record includes every node that got evidence, including Disabled, Deferred,
        // Blocked and Dirty ones.
        LiveScriptRunEvidence run = Run(documentEpoch, startedAt,
            superseded, graph.Diagnostics, runEvidence);
        // A superseded run still returns its evidence, but _evidence and LastRun stay as they
        // were.
        if (!superseded) Commit(run, runEvidence);
        _log.Completed(runId, run, requiredNodeIds);
        return run;
    }

    /// <summary>
    /// Runs one instance per attached object, or one object-less instance when the node has no
    /// geometry input, and joins the results. A geometry node with nothing attached yields a single
    /// Blocked result with Prepare's reserved-input message.
    /// </summary>
    private NodeExecution ExecuteNodeAcrossGeometryInputs(
        LiveScriptNodeDefinition node,
        IReadOnlyDictionary<string, LiveScriptValueEvidence> available,
        IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>> geometryInputs,
        long documentEpoch)
    {
        IReadOnlyList<LiveScriptGeometryInput?> instances = GeometryInstances(node, geometryInputs);
        if (instances.Count == 0)
        {
            PreparedNode prepared = Prepare(node, available, null, documentEpoch);
            return Blocked(prepared);
        }

        // Instances run in object-id order; a blocked instance yields a failed result, and
        // JoinInstanceResults then fails the whole node.
        var results = instances.Select(geometry =>
        {
            PreparedNode prepared = Prepare(node, available, geometry, documentEpoch);
            return prepared.Blocked ? Blocked(prepared) : Execute(prepared);
        }).ToArray();
        return JoinInstanceResults(node, results, documentEpoch);
    }

    /// <summary>
    /// Background counterpart: instances are awaited one after another, and cancellation stops
    /// before the next instance. Preparation and the cache lookup at the start of Execute run
    /// through the main-thread invoker when one is given; only the script's asynchronous run
    /// continues off it.
    /// </summary>
    private async Task<NodeExecution> ExecuteAsync(LiveScriptNodeDefinition node,
        IReadOnlyDictionary<string, LiveScriptValueEvidence> available,
        IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>> geometryInputs,
        long documentEpoch, CancellationToken cancellationToken, Action<Action>? invokeOnMainThread)
    {
        IReadOnlyList<LiveScriptGeometryInput?> instances = GeometryInstances(node, geometryInputs);
        if (instances.Count == 0)
        {
            PreparedNode prepared = Prepare(node, available, null, documentEpoch);
            return Blocked(prepared);
        }
        var results = new List<LiveScriptRuntime.NodeExecution>(instances.Count);
        foreach (LiveScriptGeometryInput? geometry in instances)
        {
            if (cancellationToken.IsCancellationRequested) break;
            Task<NodeExecution>? pending = null;
            // The Rhino project view and successful-result cache are Rhino-thread state. Only
            // script execution may move to a worker thread.
            if (invokeOnMainThread is null)
            {
                PreparedNode prepared = Prepare(node, available, geometry, documentEpoch);
                pending = prepared.Blocked ? Task.FromResult(Blocked(prepared)) :
                    ExecuteAsync(prepared, cancellationToken);
            }
            else invokeOnMainThread(() =>
            {
                // Prepare and the cache-hit check run inside the invoker; ExecuteAsync returns a
                // task that this loop awaits after the invoker returns.
                PreparedNode prepared = Prepare(node, available, geometry, documentEpoch);
                pending = prepared.Blocked ? Task.FromResult(Blocked(prepared)) :
                    ExecuteAsync(prepared, cancellationToken);
            });
            // pending is assigned by the invoker callback; the null-forgiving await relies on that
            // callback having run synchronously.
            results.Add(await pending!);
        }
        // An empty list means cancellation came before the first instance. instances[0] exists
        // because the zero-instance case already returned above.
        return results.Count == 0
            ? Blocked(Prepare(node, available, instances[0], documentEpoch) with
                { BlockReason = "Run superseded before background execution." })
            : JoinInstanceResults(node, results.ToArray(), documentEpoch);
    }

    /// <summary>
    /// Returns the instance list: attached objects sorted by ObjectId for a node declaring a
    /// "geometry" input (empty when none are attached), or a single null entry meaning one
    /// object-less instance. It also evicts cached results for objects no longer in that list.
    /// Example: with A and B cached and only A attached, B's snapshots are disposed, its entry is
    /// removed, and the node's output view is dropped.
    /// </summary>
    private IReadOnlyList<LiveScriptGeometryInput?> GeometryInstances(LiveScriptNodeDefinition node,
        IReadOnlyDictionary<Guid, IReadOnlyList<LiveScriptGeometryInput>> geometryInputs)
    {
        IReadOnlyList<LiveScriptGeometryInput?> instances = node.Inputs.Contains("geometry", StringComparer.Ordinal)
            ? geometryInputs.TryGetValue(node.Id, out IReadOnlyList<LiveScriptGeometryInput>? attached)
                ? attached.OrderBy(static geometry => geometry.ObjectId).Cast<LiveScriptGeometryInput?>().ToArray()
                : []
            : [null];

        // Every preview generation is rebuilt from its declared inputs. A deleted or missing
        // selected input must not leave a present-object projection behind.
        HashSet<LiveScriptInstanceKey> active = instances
            .Select(geometry => new LiveScriptInstanceKey(node.Id, geometry?.ObjectId ?? Guid.Empty))
            .ToHashSet();
        lock (_gate)
        {
            foreach (LiveScriptInstanceKey key in _successfulInstances.Keys
                .Where(key => key.NodeId == node.Id && !active.Contains(key)).ToArray())
            {
                // A valid inactive entry must not remain replayable if its object reappears later.
                _outputViews.Remove(key.NodeId);
                // The evicted entry owns its snapshots, so they are disposed before the key is
                // removed.
                ValueSnapshots.Dispose(_successfulInstances[key].Outputs.Values.Select(static output => output.Value));
                _successfulInstances.Remove(key);
            }
        }
        return instances;
    }

    /// <summary>
    /// A single result passes through with an output view attached. With several, any failure fails
    /// the whole node. Otherwise a combined key hashes the per-instance execution keys in object
    /// order; if the stored view has that key, its outputs are replayed as Cached, else the outputs
    /// are joined into per-name lists. Cache updates from every instance are forwarded in both
    /// success paths.
    /// </summary>
    private NodeExecution JoinInstanceResults(LiveScriptNodeDefinition node,
        NodeExecution[] results, long documentEpoch)
    {
        if (results.Length == 1) return AttachOutputView(results[0]);
        // The first failure in object order supplies the state and error; durations, logs and
        // diagnostics are summed or merged from all instances.
        NodeExecution? failed = results.FirstOrDefault(static result => !result.Succeeded);
        if (failed is not null)
        {
            // A mixed selection presents one failed group; its instance outputs are released.
            LiveScriptNodeEvidence joined = failed.Evidence with
            {
                DurationMilliseconds = results.Sum(static result => result.Evidence.DurationMilliseconds),
                Logs = JoinLogs(results),
                Diagnostics = results.SelectMany(static result => result.Evidence.Diagnostics).ToArray(),
            };
            // Every instance's pending snapshots are released, including successful ones, so the
            // cache keeps its previous entries for this node.
            DisposeOutputs(results);
            return failed with { Outputs = new Dictionary<string, LiveScriptValueEvidence>(), Evidence = joined, OutputView = null,
                InstanceCacheUpdates = Array.Empty<InstanceCacheUpdate>() };
        }
        // Example: per-instance keys k1 and k2 hash the string "k1|k2"; a change in any one
        // instance key changes the combined key.
        string executionKey = Hash(string.Join('|', results.Select(static result => result.ExecutionKey)));
        OutputView? replayed;
        lock (_gate) replayed = _outputViews.TryGetValue(node.Id, out OutputView? value) && value.ExecutionKey == executionKey ? value : null;
        InstanceCacheUpdate[] updates = results.SelectMany(static result => result.InstanceCacheUpdates).ToArray();
        IReadOnlyList<LiveScriptValueEvidence> inputs = EvidenceInputs(results, documentEpoch);
        IReadOnlyList<string> logs = JoinLogs(results);
        LiveScriptDiagnostic[] diagnostics = results.SelectMany(static result => result.Evidence.Diagnostics).ToArray();
        long started = results.Min(static result => result.Evidence.StartedAtUnixMilliseconds);
        double duration = results.Sum(static result => result.Evidence.DurationMilliseconds);
        // Replay reuses the stored joined lists re-stamped to this epoch. No new view is returned,
        // so the stored view stays in place.
        if (replayed is not null)
        {
            Dictionary<string, LiveScriptValueEvidence> sameOutputs = SnapshotOutputs(replayed.Outputs, documentEpoch);
            LiveScriptNodeEvidence evidence = Evidence(node.Id, LiveScriptNodeState.Cached, documentEpoch, started, duration, inputs, [.. sameOutputs.Values], logs, diagnostics);
            return new LiveScriptRuntime.NodeExecution(results[0].Prepared, true,
                sameOutputs, evidence, null, updates, executionKey);
        }
        Dictionary<string, LiveScriptValueEvidence> outputs = JoinOutputs(node, results, documentEpoch);
        // Cached only when every instance was a cache hit.
        LiveScriptNodeState state = results.All(static result => result.Evidence.State == LiveScriptNodeState.Cached)
            ? LiveScriptNodeState.Cached : LiveScriptNodeState.Succeeded;
        LiveScriptNodeEvidence joinedEvidence = Evidence(node.Id, state, documentEpoch, started, duration, inputs,
            [.. outputs.Values], logs, diagnostics);
        return new LiveScriptRuntime.NodeExecution(results[0].Prepared, true, outputs, joinedEvidence,
            new OutputView(executionKey, outputs), updates, executionKey);
    }

    /// <summary>
    /// Failed results pass through unchanged; a successful single result gets a view over its own
    /// outputs and execution key.
    /// </summary>
    private static NodeExecution AttachOutputView(NodeExecution result) =>
        !result.Succeeded ? result :
        result with { OutputView = new OutputView(result.ExecutionKey, result.Outputs) };

    /// <summary>
    /// Builds the node's input map by name. The first unavailable input stops the loop with a block
    /// reason and leaves the map partial. Example: inputs "a" and "b" with only "a" available give
    /// a map holding "a" and a block naming "b".
    /// </summary>
    private PreparedNode Prepare(LiveScriptNodeDefinition node,
        IReadOnlyDictionary<string, LiveScriptValueEvidence> available,
        LiveScriptGeometryInput? attached, long documentEpoch)
    {
        var inputs = new Dictionary<string, LiveScriptValueEvidence>(StringComparer.Ordinal);
        string? block = null;
        foreach (string name in node.Inputs)
        {
            // The reserved geometry parameter follows the selected-object document order.
            // Every selected modifier shares one downstream value node, which is evaluated once
            // per attached object/revision. Other inputs come from the importer's valid topological
            // snapshot and remain shared by the graph.
            if (name == "geometry")
            {
                if (attached is null)
                {
                    block = "The reserved geometry input requires an attached Rhino object.";
                    break;
                }

                // A chained modifier takes geometry from the predecessor's cached output for the
                // same object, not from the attached geometry. The predecessor's output name must
                // also be present in available for this run.
                if (attached.PredecessorId is { } predecessor)
                {
                    if (attached.PredecessorOutput is null ||
                        !available.ContainsKey(attached.PredecessorOutput) ||
                        !_successfulInstances.TryGetValue(
                            new LiveScriptInstanceKey(predecessor, attached.ObjectId), out CachedResult? prior) ||
                        !prior.Outputs.TryGetValue(attached.PredecessorOutput, out LiveScriptValueEvidence? previous))
                    {
                        block = "The preceding modifier did not produce current geometry.";
                        break;
                    }
                    // The predecessor's evidence keeps its producer id and revision, so this
                    // node's fingerprint changes only when the predecessor's output revision does.
                    inputs[name] = previous with
                    {
                        Name = name,
                        DocumentEpoch = documentEpoch,
                    };
                }
                else inputs[name] = new LiveScriptValueEvidence(name, attached.Geometry, null, attached.Revision, documentEpoch);
            }
            else
            {
                if (!available.TryGetValue(name, out LiveScriptValueEvidence? value))
                {
                    block = $"Input '{name}' is unavailable because its producer did not succeed.";
                    break;
                }
                inputs[name] = value;
            }
        }
        // Object id is Guid.Empty when nothing is attached, matching the cache keys of object-less
        // nodes.
        return new PreparedNode(node, attached?.ObjectId ?? Guid.Empty, inputs, block, documentEpoch);
    }

    /// <summary>
    /// Blocks on the shared implementation with background false; that path calls the script's
    /// synchronous Run and awaits nothing.
    /// </summary>
    private NodeExecution Execute(PreparedNode prepared)
        => Execute(prepared, false, CancellationToken.None).GetAwaiter().GetResult();

    private Task<NodeExecution> ExecuteAsync(PreparedNode prepared, CancellationToken cancellationToken)
        => Execute(prepared, true, cancellationToken);

    /// <summary>
    /// Order of work: fingerprint the prepared inputs and return a cache hit if the stored key
    /// matches; otherwise snapshot inputs for evidence, get or compile the script, snapshot inputs
    /// for the script, run it, then validate and snapshot each declared output. The cache itself is
    /// not written here: the result carries an update, so RunAsyncCore can discard it when the run
    /// is superseded.
    /// </summary>
    private async Task<NodeExecution> Execute(PreparedNode prepared, bool background,
        CancellationToken cancellationToken)
    {
        LiveScriptNodeDefinition node = prepared.Node;
        var clock = Stopwatch.StartNew();
        DateTimeOffset startedAt = DateTimeOffset.UtcNow;
        long startedMilliseconds = startedAt.ToUnixTimeMilliseconds();
        // The key combines the node definition hash with each input's name, producer id and
        // revision.
        string executionKey = Fingerprint(prepared);
        var instanceKey = new LiveScriptInstanceKey(node.Id, prepared.ObjectId);
        lock (_gate)
        {
            // A hit needs the same instance key and an identical fingerprint.
            if (_successfulInstances.TryGetValue(instanceKey, out CachedResult? cached) &&
                cached.ExecutionKey == executionKey)
            {
                // Cached outputs are re-stamped to this epoch and logs are cleared because the
                // script did not run; input revisions stay as stored.
                Dictionary<string, LiveScriptValueEvidence> outputs = SnapshotOutputs(cached.Outputs,
                    prepared.DocumentEpoch);
                LiveScriptNodeEvidence evidence = cached.Evidence with
                {
                    State = LiveScriptNodeState.Cached,
                    DocumentEpoch = prepared.DocumentEpoch,
                    StartedAtUnixMilliseconds = startedMilliseconds,
                    DurationMilliseconds = clock.Elapsed.TotalMilliseconds,
                    // Inputs remain owned by the cached instance. Do not advance their revisions.
                    Inputs = cached.Evidence.Inputs.Select(input => input with
                        {
                            DocumentEpoch = prepared.DocumentEpoch,
                        }).ToArray(),
                    Outputs = cached.Evidence.Outputs.Select(output => output with
                        {
                            DocumentEpoch = prepared.DocumentEpoch,
                        }).ToArray(),
                    Logs = Array.Empty<string>(),
                };
                // No cache update is returned, because the existing entry already holds these
                // outputs.
                return new LiveScriptRuntime.NodeExecution(prepared, true, outputs, evidence, null,
                    Array.Empty<InstanceCacheUpdate>(), executionKey);
            }
        }

        // Evidence keeps its own snapshots of the inputs.
        prepared = prepared with
        {
            EvidenceInputs = CopyValues(prepared.Inputs.Values.ToArray()),
        };

        // Compilation happens under _gate, so concurrent background nodes do not compile or
        // replace the same entry at once.
        ILiveScript? script;
        lock (_gate)
        {
            // The script is reused only while the definition hash matches; a change to language,
            // source, execution mode, inputs, outputs or geometry output triggers a recompile.
            if (_compiled.TryGetValue(node.Id, out CompiledEntry? compiled) && compiled.SourceKey == Hash(node))
                script = compiled.Script;
            else
            {
                // When an old entry is reported, its script is disposed before compiling, so a
                // failed compile leaves no entry and the next run tries again.
                if (FrameworkCompatibility.remove_value(_compiled, node.Id, out CompiledEntry? old)) old.Script.Dispose();
                try
                {
                    // A false return and a null script both count as compile failure; host
                    // exceptions are caught below and reported as a failed node instead of
                    // aborting the run.
                    if (!_host.TryCompile(node.Language, node.Source, out script, out IReadOnlyList<LiveScriptDiagnostic> diagnostics, out string? compileError) || script is null)
                        return Failed(prepared, clock, startedMilliseconds, compileError ?? "Compilation failed.", diagnostics);
                }
                catch (Exception exception)
                {
                    return Failed(prepared, clock, startedMilliseconds,
                        $"Script host failed while compiling: {exception.GetType().Name}: {exception.Message}",
                        Array.Empty<LiveScriptDiagnostic>());
                }
                _compiled[node.Id] = new CompiledEntry(Hash(node), script);
            }
        }

        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Geometry inside the input snapshots; the finally block disposes it after the script
        // call.
        var allocated = new List<Rhino.Geometry.GeometryBase>();
        var snapshots = new Dictionary<string, LiveScriptValueEvidence>(StringComparer.Ordinal);
        // Set just before the success return. While it is false, the finally block disposes every
        // output snapshot built so far.
        bool transferredOwnership = false;
        try
        {
            foreach (KeyValuePair<string, LiveScriptValueEvidence> input in prepared.Inputs)
            {
                // An input that cannot be snapshotted fails the instance before the script runs.
                if (!ValueSnapshots.TryCreate(input.Value.Value, out object? snapshot, out string? error))
                    return Failed(prepared, clock, startedMilliseconds, $"Input '{input.Key}' cannot be snapshotted: {error}", Array.Empty<LiveScriptDiagnostic>());
                values[input.Key] = snapshot;
                allocated.AddRange(ValueSnapshots.GeometryObjects(snapshot));
            }
            LiveScriptResult result;
            try
            {
                // Only the background path passes the cancellation token to the script.
                result = background
                    ? await script.RunAsync(values, node.Outputs, cancellationToken)
                    : script.Run(values, node.Outputs);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a failed instance rather than thrown, so the other
                // instances and levels still complete their bookkeeping.
                return Failed(prepared, clock, startedMilliseconds,
                    "Run superseded during background execution.", Array.Empty<LiveScriptDiagnostic>());
            }
            catch (Exception exception)
            {
                return Failed(prepared, clock, startedMilliseconds,
                    $"Script host failed: {exception.GetType().Name}: {exception.Message}",
                    Array.Empty<LiveScriptDiagnostic>());
            }
            // A script-reported failure keeps the script's diagnostics and logs in the evidence.
            if (!result.Succeeded)
                return Failed(prepared, clock, startedMilliseconds, result.Error ?? "Execution failed.",
                    result.Diagnostics, result.Logs);
            // Declared outputs are checked in order, and the first problem fails the instance;
            // extra outputs the script returns are ignored.
            foreach (string output in node.Outputs)
            {
                if (!result.Outputs.TryGetValue(output, out object? raw))
                    return Failed(prepared, clock, startedMilliseconds, $"Declared output '{output}' was not assigned.", result.Diagnostics, result.Logs);
                if (!ValueSnapshots.TryCreate(raw, out object? snapshot, out string? error))
                    return Failed(prepared, clock, startedMilliseconds, $"Output '{output}' is invalid: {error}", result.Diagnostics, result.Logs);
                // Invalid geometry fails only this attempt; the previous cache entry is left in
                // place because no update is returned.
                if (ValueSnapshots.GeometryObjects(snapshot).Any(static geometry => !geometry.IsValid))
                {
                    ValueSnapshots.Dispose(new[] { snapshot });
                    return Failed(prepared, clock, startedMilliseconds,
                        $"Output '{output}' contains invalid Rhino geometry. The last successful result was retained.", result.Diagnostics, result.Logs);
                }
                // Only the output named by GeometryOutput must be a single geometry or a flat list
                // of geometry.
                if (output == node.GeometryOutput && !IsGeometryOrGeometryList(snapshot))
                {
                    ValueSnapshots.Dispose(new[] { snapshot });
                    return Failed(prepared, clock, startedMilliseconds,
                        "A modifier geometryOutput must be Rhino geometry or a flat list of Rhino geometry.", result.Diagnostics, result.Logs);
                }
                // The revision is reused while this output's fingerprint for the same node and
                // object is unchanged, so downstream fingerprints stay stable.
                snapshots[output] = new LiveScriptValueEvidence(output, snapshot, node.Id,
                    Revision(node.Id, prepared.ObjectId, output, snapshot), prepared.DocumentEpoch);
            }
            LiveScriptNodeEvidence evidence = Evidence(node.Id, LiveScriptNodeState.Succeeded,
                prepared.DocumentEpoch, startedMilliseconds, clock.Elapsed.TotalMilliseconds,
                prepared.EvidenceInputs, [.. snapshots.Values], result.Logs, result.Diagnostics);
            var cachedResult = new CachedResult(executionKey, snapshots, evidence);
            // From here the snapshots belong to the returned cache update.
            transferredOwnership = true;
            return new LiveScriptRuntime.NodeExecution(prepared, true, snapshots, evidence, null,
                new[] { new InstanceCacheUpdate(instanceKey, cachedResult) }, executionKey);
        }
        finally
        {
            // Input snapshot geometry is always disposed; output snapshots are disposed only when
            // ownership was not handed over.
            foreach (Rhino.Geometry.GeometryBase geometry in allocated) geometry.Dispose();
            if (!transferredOwnership) ValueSnapshots.Dispose(snapshots.Values.Select(static value => value.Value));
        }
    }

    /// <summary>
    /// Strings and dictionaries are enumerable but rejected. An empty list passes because All is
    /// true on no items, and a nested list fails because the inner list is not GeometryBase.
    /// </summary>
    private static bool IsGeometryOrGeometryList(object? value)
    {
        if (value is Rhino.Geometry.GeometryBase) return true;
        return value is System.Collections.IEnumerable list && value is not string && value is not System.Collections.IDictionary &&
            list.Cast<object?>().All(static item => item is Rhino.Geometry.GeometryBase);
    }

    /// <summary>
    /// PreviewIsStale is set when any instance of the node is still cached, so previews keep
    /// showing the last success flagged as stale. The result has no outputs or updates and an empty
    /// execution key.
    /// </summary>
    private NodeExecution Failed(PreparedNode prepared, Stopwatch clock, long startedMilliseconds,
        string error, IReadOnlyList<LiveScriptDiagnostic> diagnostics, IReadOnlyList<string>? logs = null)
    {
        bool stale;
        lock (_gate) stale = HasSuccessfulInstance(prepared.Node.Id);
        LiveScriptNodeEvidence evidence = Evidence(prepared.Node.Id, LiveScriptNodeState.Failed, prepared.DocumentEpoch,
            startedMilliseconds, clock.Elapsed.TotalMilliseconds, prepared.EvidenceInputs, null, logs, diagnostics) with
        { Error = error, PreviewIsStale = stale };
        return new LiveScriptRuntime.NodeExecution(prepared, false, new Dictionary<string, LiveScriptValueEvidence>(),
            evidence, null, Array.Empty<InstanceCacheUpdate>(), "");
    }

    /// <summary>
    /// Inputs resolved before the block are copied into the evidence, and the block reason becomes
    /// the error.
    /// </summary>
    private NodeExecution Blocked(PreparedNode prepared)
    {
        bool stale;
        lock (_gate) stale = HasSuccessfulInstance(prepared.Node.Id);
        LiveScriptNodeEvidence evidence = Evidence(prepared.Node.Id, LiveScriptNodeState.Blocked, prepared.DocumentEpoch,
            inputs: CopyValues(prepared.Inputs.Values.ToArray())) with { Error = prepared.BlockReason, PreviewIsStale = stale };
        return new LiveScriptRuntime.NodeExecution(prepared, false, new Dictionary<string, LiveScriptValueEvidence>(),
            evidence, null, Array.Empty<InstanceCacheUpdate>(), "");
    }

    /// <summary>
    /// Releases only pending cache-update snapshots; the cache's current entries are not touched.
    /// </summary>
    private static void DisposeOutputs(IEnumerable<NodeExecution> results)
    {
        foreach (LiveScriptRuntime.NodeExecution execution in results)
            foreach (InstanceCacheUpdate update in execution.InstanceCacheUpdates)
                ValueSnapshots.Dispose(update.Result.Outputs.Values.Select(static value => value.Value));
    }

    /// <summary>
    /// For each declared output, builds a read-only list with one value per instance in object
    /// order. The list holds the same value objects that the instance cache updates own. Its
    /// revision is keyed with Guid.Empty as the object.
    /// </summary>
    private Dictionary<string, LiveScriptValueEvidence> JoinOutputs(LiveScriptNodeDefinition node,
        IReadOnlyList<NodeExecution> results, long documentEpoch)
    {
        var outputs = new Dictionary<string, LiveScriptValueEvidence>(StringComparer.Ordinal);
        foreach (string name in node.Outputs)
        {
            var values = new List<object?>();
            ReadOnlyCollection<object?> collection;
            foreach (LiveScriptRuntime.NodeExecution result in results)
            {
                // Every result reaching here succeeded, so each has every declared output.
                values.Add(result.Outputs[name].Value);
            }
            collection = values.AsReadOnly();
            outputs[name] = new LiveScriptValueEvidence(name, collection, node.Id,
                Revision(node.Id, Guid.Empty, name, collection), documentEpoch);
        }
        return outputs;
    }

    /// <summary>
    /// Non-geometry inputs are shared by all instances and taken from the first. The geometry input
    /// becomes one snapshotted list in instance order with a fresh revision every time.
    /// </summary>
    private IReadOnlyList<LiveScriptValueEvidence> EvidenceInputs(IReadOnlyList<NodeExecution> results,
        long documentEpoch)
    {
        Dictionary<string, LiveScriptValueEvidence> common = results[0].Evidence.Inputs
            .ToDictionary(static input => input.Name, StringComparer.Ordinal);
        var joined = new List<LiveScriptValueEvidence>();
        foreach (KeyValuePair<string, LiveScriptValueEvidence> pair in common)
            if (pair.Key != "geometry") joined.Add(pair.Value);
            else
            {
                var geometries = new List<object?>();
                foreach (LiveScriptRuntime.NodeExecution result in results)
                    geometries.Add(result.Evidence.Inputs.Single(input => input.Name == pair.Key).Value);
                // Batch evidence lists the geometry each instance received, in instance order.
                joined.Add(new LiveScriptValueEvidence(pair.Key, ValueSnapshots.Snapshot(geometries),
                    null, Revision(), documentEpoch));
            }
        return joined;
    }

    /// <summary>
    /// Prefixes each log line with the object id in "D" form, except for object-less instances.
    /// </summary>
    private static IReadOnlyList<string> JoinLogs(IEnumerable<NodeExecution> results) =>
        results.SelectMany(static result => result.Evidence.Logs.Select(log =>
            result.Prepared.ObjectId == Guid.Empty ? log : $"[{result.Prepared.ObjectId:D}] {log}")).ToArray();

    /// <summary>
    /// The error text joins all diagnostic messages with newlines.
    /// </summary>
    private LiveScriptNodeEvidence Blocked(Guid nodeId, long documentEpoch, IReadOnlyList<LiveScriptDiagnostic> diagnostics)
    {
        bool stale;
        lock (_gate) stale = HasSuccessfulInstance(nodeId);
        return Evidence(nodeId, LiveScriptNodeState.Blocked, documentEpoch, diagnostics: diagnostics) with
        {
            Error = string.Join(Environment.NewLine, diagnostics.Select(static diagnostic => diagnostic.Message)),
            PreviewIsStale = stale,
        };
    }

    /// <summary>
    /// Example: the first call for a name with fingerprint F allocates revision r; later calls with
    /// F return r; a different fingerprint takes the next shared counter value.
    /// </summary>
    private long ParameterRevisionFor(string name, object? value)
    {
        string fingerprint = ValueSnapshots.Fingerprint(value);
        lock (_gate)
        {
            if (_parameters.TryGetValue(name, out ParameterRevision? old) && old.Fingerprint == fingerprint) return old.Revision;
            long revision = ++_nextValueRevision;
            _parameters[name] = new ParameterRevision(fingerprint, revision);
            return revision;
        }
    }

    /// <summary>
    /// Same rule as ParameterRevisionFor, keyed by producer node, object and output name.
    /// </summary>
    private long Revision(Guid producerNodeId, Guid objectId, string name, object? value)
    {
        // Values without a fingerprint get a fresh revision every time.
        if (!ValueSnapshots.TryFingerprint(value, out string? fingerprint))
            return Revision();
        var key = new OutputRevisionKey(producerNodeId, objectId, name);
        lock (_gate)
        {
            if (_outputRevisions.TryGetValue(key, out OutputRevision? old) && old.Fingerprint == fingerprint) return old.Revision;
            long revision = ++_nextValueRevision;
            _outputRevisions[key] = new OutputRevision(fingerprint!, revision);
            return revision;
        }
    }

    /// <summary>
    /// An unconditional new revision, used where no fingerprint is available or none is wanted.
    /// </summary>
    private long Revision() { lock (_gate) return ++_nextValueRevision; }

    /// <summary>
    /// Evidence is replaced wholesale, so nodes absent from this run's evidence lose their stored
    /// evidence.
    /// </summary>
    private void Commit(LiveScriptRunEvidence run, IReadOnlyDictionary<Guid, LiveScriptNodeEvidence> evidence)
    {
        lock (_gate)
        {
            LastRun = run;
            _evidence = new Dictionary<Guid, LiveScriptNodeEvidence>(evidence);
        }
    }

    /// <summary>
    /// Nodes are sorted by id, and CompletedAtUtc is taken when the record is built.
    /// </summary>
    private LiveScriptRunEvidence Run(long documentEpoch, DateTime startedAt, bool superseded,
        IReadOnlyList<LiveScriptDiagnostic> diagnostics, IReadOnlyDictionary<Guid, LiveScriptNodeEvidence> nodes) =>
        new() { DocumentEpoch = documentEpoch, StartedAtUtc = startedAt, CompletedAtUtc = DateTime.UtcNow,
            Superseded = superseded, GraphDiagnostics = diagnostics,
            Nodes = nodes.Values.OrderBy(static value => value.NodeId).ToArray() };

    /// <summary>
    /// Missing lists become empty arrays; outputs pass through CopyValues, inputs are stored as
    /// given.
    /// </summary>
    private static LiveScriptNodeEvidence Evidence(Guid nodeId, LiveScriptNodeState state, long documentEpoch,
        long startedAtUnixMilliseconds = 0, double durationMilliseconds = 0,
        IReadOnlyList<LiveScriptValueEvidence>? inputs = null, IReadOnlyList<LiveScriptValueEvidence>? outputs = null,
        IReadOnlyList<string>? logs = null, IReadOnlyList<LiveScriptDiagnostic>? diagnostics = null) =>
        new() { NodeId = nodeId, State = state, DocumentEpoch = documentEpoch,
            StartedAtUnixMilliseconds = startedAtUnixMilliseconds, DurationMilliseconds = durationMilliseconds,
            Inputs = inputs ?? Array.Empty<LiveScriptValueEvidence>(), Outputs = CopyValues(outputs),
            Logs = logs ?? Array.Empty<string>(), Diagnostics = diagnostics ?? Array.Empty<LiveScriptDiagnostic>() };

    /// <summary>
    /// Replaces each value with what ValueSnapshots.Snapshot returns for it; a null list gives an
    /// empty array.
    /// </summary>
    private static IReadOnlyList<LiveScriptValueEvidence> CopyValues(
        IReadOnlyList<LiveScriptValueEvidence>? values) =>
        values?.Select(static value => value with { Value = ValueSnapshots.Snapshot(value.Value) }).ToArray()
            ?? Array.Empty<LiveScriptValueEvidence>();

    /// <summary>
    /// Example: a node with input "x" produced by node P at revision 7 hashes the definition hash
    /// followed by "|x:P:7"; inputs are sorted ordinally so map order never matters.
    /// </summary>
    private string Fingerprint(PreparedNode prepared)
    {
        var builder = new StringBuilder(Hash(prepared.Node));
        foreach (KeyValuePair<string, LiveScriptValueEvidence> input in prepared.Inputs.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
            builder.Append('|').Append(input.Key).Append(':').Append(input.Value.ProducerNodeId).Append(':').Append(input.Value.Revision);
        return Hash(builder.ToString());
    }

    /// <summary>
    /// Newlines separate the fields, and NUL separates the input and output names, so a name list
    /// is not confused with the next field.
    /// </summary>
    private static string Hash(LiveScriptNodeDefinition node) => Hash(
        node.Language + "\n" + node.Source + "\n" + node.Execution + "\n" + string.Join("\0", node.Inputs) + "\n" + string.Join("\0", node.Outputs) + "\n" + node.GeometryOutput);

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, returned as 44-character Base64.
    /// </summary>
    private static string Hash(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(bytes));
    }

    /// <summary>
    /// Only the evidence records are new; values are shared, and the epoch changes only when one is
    /// given.
    /// </summary>
    private static Dictionary<string, LiveScriptValueEvidence> SnapshotOutputs(
        IReadOnlyDictionary<string, LiveScriptValueEvidence> outputs, long? epoch = null)
    {
        var copy = new Dictionary<string, LiveScriptValueEvidence>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, LiveScriptValueEvidence> output in outputs)
            copy[output.Key] = output.Value with
            {
                DocumentEpoch = epoch ?? output.Value.DocumentEpoch,
            };
        return copy;
    }

    /// <summary>
    /// Drops every cache entry, revision and evidence whose node id is not retained. Compiled
    /// scripts and cached snapshots are disposed, because the runtime owns them.
    /// </summary>
    internal void Prune(IEnumerable<Guid> retained)
    {
        HashSet<Guid> keep = retained.ToHashSet();
        lock (_gate)
        {
            foreach (Guid nodeId in _compiled.Keys.Where(id => !keep.Contains(id)).ToArray())
            {
                _compiled[nodeId].Script.Dispose();
                _compiled.Remove(nodeId);
            }
            foreach (Guid nodeId in _outputViews.Keys.Where(id => !keep.Contains(id)).ToArray())
                _outputViews.Remove(nodeId);
            foreach (LiveScriptInstanceKey key in _successfulInstances.Keys.Where(
                         key => !keep.Contains(key.NodeId)).ToArray())
            {
                _outputViews.Remove(key.NodeId);
                ValueSnapshots.Dispose(_successfulInstances[key].Outputs.Values.Select(static output => output.Value));
                _successfulInstances.Remove(key);
            }
            foreach (OutputRevisionKey key in _outputRevisions.Keys.Where(
                         key => !keep.Contains(key.NodeId)).ToArray())
                _outputRevisions.Remove(key);
            foreach (Guid nodeId in _evidence.Keys.Where(id => !keep.Contains(id)).ToArray())
                _evidence.Remove(nodeId);
            // LastRun's node list is rebuilt from the pruned evidence so it never lists removed
            // nodes.
            if (LastRun is not null)
                LastRun = LastRun with { Nodes = _evidence.Values.OrderBy(static value => value.NodeId).ToArray() };
        }
    }

    /// <summary>
    /// A second call returns early. The caches are emptied after disposing what they own, and later
    /// runs fail in ThrowIfDisposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        lock (_gate)
        {
            foreach (CompiledEntry entry in _compiled.Values) entry.Script.Dispose();
            foreach (CachedResult cached in _successfulInstances.Values)
                ValueSnapshots.Dispose(cached.Outputs.Values.Select(static output => output.Value));
            _compiled.Clear(); _outputViews.Clear(); _successfulInstances.Clear(); _outputRevisions.Clear();
            _parameters.Clear(); _evidence.Clear(); LastRun = null;
            _disposed = true;
        }
    }

    private void ThrowIfDisposed() { if (_disposed) throw new ObjectDisposedException(nameof(LiveScriptRuntime)); }

    /// <summary>
    /// A non-null BlockReason means the node cannot run; EvidenceInputs stays empty until Execute
    /// fills it with snapshots.
    /// </summary>
    private sealed record PreparedNode(LiveScriptNodeDefinition Node, Guid ObjectId,
        IReadOnlyDictionary<string, LiveScriptValueEvidence> Inputs, string? BlockReason,
        long DocumentEpoch)
    {
        internal IReadOnlyList<LiveScriptValueEvidence> EvidenceInputs { get; init; } = Array.Empty<LiveScriptValueEvidence>();
        internal bool Blocked => BlockReason is not null;
    }
    /// <summary>
    /// Succeeded results carry their outputs, an optional view and pending cache updates; failed
    /// and blocked ones carry an empty execution key.
    /// </summary>
    private sealed record NodeExecution(PreparedNode Prepared, bool Succeeded,
        IReadOnlyDictionary<string, LiveScriptValueEvidence> Outputs, LiveScriptNodeEvidence Evidence,
        OutputView? OutputView, IReadOnlyList<InstanceCacheUpdate> InstanceCacheUpdates, string ExecutionKey);
    /// <summary>
    /// SourceKey is the definition hash the script was compiled from.
    /// </summary>
    private sealed record CompiledEntry(string SourceKey, ILiveScript Script);
    /// <summary>
    /// ExecutionKey is the input fingerprint that produced these outputs.
    /// </summary>
    private sealed record CachedResult(string ExecutionKey,
        IReadOnlyDictionary<string, LiveScriptValueEvidence> Outputs, LiveScriptNodeEvidence Evidence);
    /// <summary>
    /// ExecutionKey is a single instance's key, or the combined hash for joined outputs.
    /// </summary>
    private sealed record OutputView(string ExecutionKey,
        IReadOnlyDictionary<string, LiveScriptValueEvidence> Outputs);
    /// <summary>
    /// A pending cache write that RunAsyncCore applies or disposes.
    /// </summary>
    private sealed record InstanceCacheUpdate(LiveScriptInstanceKey Key, CachedResult Result);
    /// <summary>
    /// Value-type key, so the three fields compare by value in _outputRevisions.
    /// </summary>
    private readonly record struct OutputRevisionKey(Guid NodeId, Guid ObjectId, string Name);
    private sealed record OutputRevision(string Fingerprint, long Revision);
    private sealed record ParameterRevision(string Fingerprint, long Revision);
}
