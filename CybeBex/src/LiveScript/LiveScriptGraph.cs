/*
 * Builds and queries a dependency graph over script nodes and named parameters. Build checks the
 * node and parameter definitions, maps each symbol to a single producing node or parameter, and
 * derives dependency and dependant edges, optionally with extra caller-supplied edges. It then
 * finds cycles and groups the remaining enabled nodes into execution levels. Problems are
 * collected as diagnostics rather than thrown. The built instance exposes no members that modify
 * it. Its queries walk the edges forward to find what a change affects, or backward to find the
 * nodes and parameters a set of outputs or nodes needs.
 */
using System.Buffers;


using System.Runtime.CompilerServices;

namespace CybeBex.LiveScript;

public sealed class LiveScriptGraph
{
    /// <summary>
    /// Holds every node with a non-empty id, disabled ones included; Node, NodeIds and the
    /// traversals use it to recognise ids.
    /// </summary>
    private readonly Dictionary<Guid, LiveScriptNodeDefinition> _nodes;
    /// <summary>
    /// Maps every node id to its prerequisite ids, sorted by Guid. Disabled nodes get an entry that
    /// is empty unless an extra edge passed to Build names them.
    /// </summary>
    private readonly Dictionary<Guid, Guid[]> _dependencies;
    /// <summary>
    /// Reverse of _dependencies: maps each node id to the sorted ids of the nodes that depend on
    /// it.
    /// </summary>
    private readonly Dictionary<Guid, Guid[]> _dependants;
    /// <summary>
    /// Only diagnostics that carry a NodeId are grouped here; symbol-only diagnostics appear solely
    /// in Diagnostics.
    /// </summary>
    private readonly Dictionary<Guid, LiveScriptDiagnostic[]> _nodeDiagnostics;

    private LiveScriptGraph(
        Dictionary<Guid, LiveScriptNodeDefinition> nodes,
        Dictionary<Guid, Guid[]> dependencies,
        Dictionary<Guid, Guid[]> dependants,
        Dictionary<Guid, LiveScriptDiagnostic[]> nodeDiagnostics,
        IReadOnlyList<IReadOnlyList<Guid>> levels,
        IReadOnlyDictionary<string, Guid?> producers,
        IReadOnlyDictionary<string, object?> parameters,
        IReadOnlyList<LiveScriptDiagnostic> diagnostics)
    {
        _nodes = nodes;
        _dependencies = dependencies;
        _dependants = dependants;
        _nodeDiagnostics = nodeDiagnostics;
        Levels = levels;
        Producers = producers;
        Parameters = parameters;
        Diagnostics = diagnostics;
    }

    /// <summary>
    /// Each inner list holds nodes whose prerequisites within the level set all sit in earlier
    /// lists, sorted by Guid. Cycle members are left out, but nodes that depend on them are still
    /// placed.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Guid>> Levels { get; }
    /// <summary>
    /// Builds a new sorted array on every call, and includes disabled nodes.
    /// </summary>
    public IReadOnlyList<Guid> NodeIds => _nodes.Keys.OrderBy(x => x).ToArray();
    /// <summary>
    /// Holds only symbols with exactly one definition. The value is the producing node id, or null
    /// when the symbol is a parameter.
    /// </summary>
    public IReadOnlyDictionary<string, Guid?> Producers { get; }
    public IReadOnlyDictionary<string, object?> Parameters { get; }
    public IReadOnlyList<LiveScriptDiagnostic> Diagnostics { get; }
    public bool IsValid => Diagnostics.Count == 0;

    /// <summary>
    /// Throws KeyNotFoundException for an id that is not in the graph.
    /// </summary>
    public LiveScriptNodeDefinition Node(Guid id) => _nodes[id];
    public IReadOnlyList<Guid> Dependencies(Guid id) =>
        _dependencies.TryGetValue(id, out Guid[]? ids) ? ids : Array.Empty<Guid>();
    public IReadOnlyList<Guid> Dependants(Guid id) =>
        _dependants.TryGetValue(id, out Guid[]? ids) ? ids : Array.Empty<Guid>();
    public IReadOnlyList<LiveScriptDiagnostic> DiagnosticsFor(Guid id) =>
        _nodeDiagnostics.TryGetValue(id, out LiveScriptDiagnostic[]? diagnostics)
            ? diagnostics
            : Array.Empty<LiveScriptDiagnostic>();

    /// <summary>
    /// Breadth-first walk over dependants. The changed ids themselves are in the result, even ids
    /// the graph does not know, because those simply have no dependants. The result is unordered.
    /// </summary>
    public IReadOnlyCollection<Guid> AffectedBy(IEnumerable<Guid> changedNodes)
    {
        HashSet<Guid> affected = new();
        Queue<Guid> pending = new(changedNodes);
        while (pending.Count > 0)
        {
            Guid id = pending.Dequeue();
            // Add returns false for an id already visited, so cycles and diamond-shaped graphs do
            // not enqueue the same node forever.
            if (affected.Add(id))
            {
                foreach (Guid dependant in Dependants(id))
                {
                    pending.Enqueue(dependant);
                }
            }
        }
        return affected;
    }

    /// <summary>
    /// Seeds the walk with the enabled nodes that list the name among their inputs. It matches by
    /// input name only, so a node output's name also works.
    /// </summary>
    public IReadOnlyCollection<Guid> AffectedByParameter(string parameterName)
    {
        if (parameterName is null)
        {
            throw new ArgumentNullException(nameof(parameterName));
        }
        return AffectedBy(_nodes.Values
            .Where(x => x.Enabled && x.Inputs.Contains(parameterName, StringComparer.Ordinal))
            .Select(x => x.Id));
    }

    /// <summary>
    /// Collects the nodes needed to compute the named outputs. For example, if output "area" is
    /// produced by node A and A depends on B, the result is {A, B}. A name that is a parameter
    /// (null producer) or that has no unique producer throws instead.
    /// </summary>
    public IReadOnlyCollection<Guid> RequiredForOutputs(IEnumerable<string> outputNames)
    {
        if (outputNames is null)
        {
            throw new ArgumentNullException(nameof(outputNames));
        }
        Stack<Guid> pending = new();
        foreach (string output in outputNames.Distinct(StringComparer.Ordinal))
        {
            if (!Producers.TryGetValue(output, out Guid? producer) || producer is null)
            {
                throw new ArgumentException($"'{output}' is not a uniquely produced node output.", nameof(outputNames));
            }
            pending.Push(producer.Value);
        }
        return RequiredForNodes(pending);
    }

    /// <summary>
    /// Depth-first walk over dependency edges. Roots not in the graph are dropped. The result
    /// includes the roots and everything they transitively depend on, extra edges included.
    /// </summary>
    internal IReadOnlyCollection<Guid> RequiredForNodes(IEnumerable<Guid> roots)
    {
        HashSet<Guid> required = new();
        Stack<Guid> pending = new(roots.Where(_nodes.ContainsKey));
        while (pending.Count > 0)
        {
            Guid id = pending.Pop();
            // An id already in the set has already had its prerequisites pushed, so it is skipped
            // to end cycles.
            if (!required.Add(id))
            {
                continue;
            }
            foreach (Guid dependency in Dependencies(id))
            {
                pending.Push(dependency);
            }
        }
        return required;
    }

    /// <summary>
    /// Follows declared inputs rather than the stored edges, so extra edges passed to Build are not
    /// followed. Inputs that resolve to neither a parameter nor a unique producer, such as
    /// "geometry", are ignored. Names come back in ordinal order.
    /// </summary>
    public IReadOnlyCollection<string> RequiredParameters(IEnumerable<Guid> nodeIds)
    {
        if (nodeIds is null)
        {
            throw new ArgumentNullException(nameof(nodeIds));
        }
        HashSet<string> parameters = new(StringComparer.Ordinal);
        HashSet<Guid> seen = new();
        Stack<Guid> pending = new(nodeIds.Where(_nodes.ContainsKey));
        while (pending.Count > 0)
        {
            Guid id = pending.Pop();
            if (!seen.Add(id))
            {
                continue;
            }
            foreach (string input in _nodes[id].Inputs)
            {
                if (Parameters.ContainsKey(input))
                {
                    parameters.Add(input);
                }
                else if (Producers.TryGetValue(input, out Guid? producer) && producer is not null)
                {
                    pending.Push(producer.Value);
                }
            }
        }
        return parameters.OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Never throws for bad content, only for a null list. Every rule breach becomes a diagnostic,
    /// and the graph is still built from whatever resolved.
    /// </summary>
    public static LiveScriptGraph Build(
        IReadOnlyList<LiveScriptDefinition> definitions,
        IEnumerable<KeyValuePair<Guid, Guid>>? geometryDependencies = null)
    {
        if (definitions is null)
        {
            throw new ArgumentNullException(nameof(definitions));
        }
        List<LiveScriptDiagnostic> diagnostics = new();
        Dictionary<Guid, LiveScriptNodeDefinition> nodes = new();
        HashSet<Guid> duplicateNodeIds = new();
        // Entries that are not node definitions are skipped here. Ids for which add_new returns
        // false go into a set, so an id repeated three times still yields one duplicate
        // diagnostic.
        foreach (LiveScriptNodeDefinition node in definitions.OfType<LiveScriptNodeDefinition>())
        {
            if (node.Id == Guid.Empty)
            {
                diagnostics.Add(new LiveScriptDiagnostic("invalid_node_id", "A Live Script node ID cannot be empty."));
            }
            else if (!FrameworkCompatibility.add_new(nodes, node.Id, node))
            {
                duplicateNodeIds.Add(node.Id);
            }
        }
        foreach (Guid id in duplicateNodeIds)
        {
            diagnostics.Add(new LiveScriptDiagnostic(
                "duplicate_node_id",
                $"Node ID '{id}' occurs more than once.",
                id));
        }
        // Only enabled nodes are validated. Disabled nodes are kept in the graph but checked only
        // for empty or duplicate ids.
        foreach (LiveScriptNodeDefinition node in nodes.Values.Where(x => x.Enabled))
        {
            if (!LiveScriptLanguages.IsSupported(node.Language))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "unsupported_language",
                    $"Language '{node.Language}' is not supported.",
                    node.Id));
            }
            if (string.IsNullOrWhiteSpace(node.Source))
            {
                diagnostics.Add(new LiveScriptDiagnostic("empty_source", "A Live Script node must have source code.", node.Id));
            }
            // A node with a GeometryOutput must take "geometry" as an input and must list that
            // GeometryOutput among its outputs.
            if (node.GeometryOutput is not null
                && (!node.Inputs.Contains("geometry") || !node.Outputs.Contains(node.GeometryOutput)))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "invalid_modifier",
                    "A modifier must declare geometry input and its designated geometryOutput in outputs.",
                    node.Id));
            }
            ValidateIdentifierList(node.Inputs, "input", node.Id, diagnostics);
            ValidateIdentifierList(node.Outputs, "output", node.Id, diagnostics);
            if (!LiveScriptExecutionModes.IsSupported(node.Execution))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "unsupported_execution_mode",
                    $"Execution mode '{node.Execution}' is not supported.",
                    node.Id));
            }
            if (node.Outputs.Count == 0)
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "missing_output",
                    "A Live Script node must declare at least one output.",
                    node.Id));
            }
            if (node.Outputs.Contains("geometry", StringComparer.Ordinal))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "reserved_output",
                    "'geometry' is a reserved input name.",
                    node.Id,
                    "geometry"));
            }
        }

        // Valid parameters are grouped by name so duplicates can be counted against node outputs
        // later. Rejected parameters are never registered, so any node that reads one gets
        // unresolved_input.
        Dictionary<string, List<LiveScriptParameterDefinition>> parameters = new(StringComparer.Ordinal);
        foreach (LiveScriptParameterDefinition parameter in definitions.OfType<LiveScriptParameterDefinition>())
        {
            // A null name becomes empty, which IsIdentifier rejects, so it is reported as
            // invalid_parameter.
            string name = parameter.Name ?? "";
            if (!IsIdentifier(name))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "invalid_parameter",
                    $"Parameter name '{name}' is not a valid script identifier.",
                    Symbol: name));
            }
            else if (name == "geometry")
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "reserved_parameter",
                    $"'{name}' is reserved for attached object geometry.",
                    Symbol: name));
            }
            else if (!LiveScriptJson.IsJsonValue(parameter.Value))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "invalid_parameter_value",
                    $"Parameter '{name}' is not a JSON scalar, array, or string-keyed object.",
                    Symbol: name));
            }
            else if (parameter.Ui is not null && string.IsNullOrWhiteSpace(parameter.Ui))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "invalid_parameter_ui",
                    $"Parameter '{name}' has empty browser UI source.",
                    Symbol: name));
            }
            else
            {
                if (!parameters.TryGetValue(name, out List<LiveScriptParameterDefinition>? values))
                {
                    parameters[name] = values = new List<LiveScriptParameterDefinition>();
                }
                values.Add(parameter);
            }
        }

        // Each node's outputs are deduplicated first, so one node repeating an output counts as a
        // single definition. Outputs that are invalid or named "geometry" were already reported
        // and are left out of resolution.
        Dictionary<string, List<Guid>> enabledOutputs = new(StringComparer.Ordinal);
        foreach (LiveScriptNodeDefinition node in nodes.Values.Where(x => x.Enabled))
        {
            foreach (string output in node.Outputs.Distinct(StringComparer.Ordinal))
            {
                if (!IsIdentifier(output) || output == "geometry")
                {
                    continue;
                }
                if (!enabledOutputs.TryGetValue(output, out List<Guid>? ids))
                {
                    enabledOutputs[output] = ids = new List<Guid>();
                }
                ids.Add(node.Id);
            }
        }
        Dictionary<string, Guid?> producers = new(StringComparer.Ordinal);
        Dictionary<string, object?> parameterValues = new(StringComparer.Ordinal);
        // Every symbol key comes from at least one definition, so a count other than 1 means 2 or
        // more. For example, a parameter "speed" plus an enabled node that outputs "speed" gives 1
        // + 1 = 2. That symbol gets duplicate_symbol and no Producers entry, so its consumers then
        // also get unresolved_input.
        foreach (string symbol in parameters.Keys.Concat(enabledOutputs.Keys).Distinct(StringComparer.Ordinal))
        {
            int parameterCount = parameters.TryGetValue(symbol, out List<LiveScriptParameterDefinition>? parameterValuesForSymbol)
                ? parameterValuesForSymbol.Count
                : 0;
            List<Guid> outputs = enabledOutputs.TryGetValue(symbol, out List<Guid>? outputIds) ? outputIds : new();
            if (parameterCount + outputs.Count != 1)
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    "duplicate_symbol",
                    $"Symbol '{symbol}' has more than one definition.",
                    Symbol: symbol));
                // Each competing node gets its own diagnostic so the clash shows in
                // DiagnosticsFor; duplicate parameters carry no node id.
                foreach (Guid producer in outputs)
                {
                    diagnostics.Add(new LiveScriptDiagnostic(
                        "duplicate_symbol",
                        $"Output '{symbol}' has more than one definition.",
                        producer,
                        symbol));
                }
            }
            else if (parameterCount == 1)
            {
                producers[symbol] = null;
                // Only the single valid parameter is read here, and its value is normalized before
                // it is stored.
                parameterValues[symbol] = LiveScriptJson.Normalize(parameterValuesForSymbol![0].Value);
            }
            else
            {
                producers[symbol] = outputs[0];
            }
        }

        // Every node, disabled ones included, gets an empty set up front, so the later indexing by
        // node id cannot miss.
        Dictionary<Guid, HashSet<Guid>> dependencySets = nodes.Keys.ToDictionary(
            static x => x,
            static _ => new HashSet<Guid>());
        foreach (LiveScriptNodeDefinition node in nodes.Values.Where(x => x.Enabled))
        {
            foreach (string input in node.Inputs.Distinct(StringComparer.Ordinal))
            {
                // Geometry comes from the attached object and is never a symbol; edges for it come
                // only from the extra dependency pairs.
                if (input == "geometry")
                {
                    continue;
                }
                if (!producers.TryGetValue(input, out Guid? producer))
                {
                    diagnostics.Add(new LiveScriptDiagnostic(
                        "unresolved_input",
                        $"Input '{input}' has no unique enabled definition.",
                        node.Id,
                        input));
                }
                else if (producer is not null)
                {
                    // A parameter (null producer) resolves the input without adding an edge.
                    dependencySets[node.Id].Add(producer.Value);
                }
            }
        }
        // Each pair means Key depends on Value. A pair naming an id outside the graph is silently
        // dropped.
        foreach (KeyValuePair<Guid, Guid> dependency in geometryDependencies
                     ?? Array.Empty<KeyValuePair<Guid, Guid>>())
        {
            if (dependencySets.ContainsKey(dependency.Key) && nodes.ContainsKey(dependency.Value))
            {
                dependencySets[dependency.Key].Add(dependency.Value);
            }
        }

        // Reverses the edges. Every prerequisite is a known node id, because producers only hold
        // enabled node ids and extra edges were filtered to known ids.
        Dictionary<Guid, HashSet<Guid>> dependants = nodes.Keys.ToDictionary(
            static x => x,
            static _ => new HashSet<Guid>());
        foreach (KeyValuePair<Guid, HashSet<Guid>> dependency in dependencySets)
        {
            foreach (Guid prerequisite in dependency.Value)
            {
                if (dependants.TryGetValue(prerequisite, out HashSet<Guid>? values))
                {
                    values.Add(dependency.Key);
                }
            }
        }

        HashSet<Guid> enabledNodeIds = nodes.Values
            .Where(x => x.Enabled)
            .Select(static x => x.Id)
            .ToHashSet();
        // First pass. Nodes that never become ready are either in a cycle or downstream of one.
        List<IReadOnlyList<Guid>> levels = BuildLevels(
            enabledNodeIds,
            dependencySets,
            dependants);
        HashSet<Guid> leftover = enabledNodeIds
            .Except(levels.SelectMany(static x => x))
            .ToHashSet();
        // The search is limited to leftover nodes to separate true cycle members from nodes
        // downstream of them. With A and B depending on each other and C depending on A, the
        // leftovers are A, B and C, but only A and B are cycle nodes.
        HashSet<Guid> cycleNodes = leftover.Where(id => IsDependencyCycle(id, dependencySets, leftover)).ToHashSet();
        foreach (Guid id in cycleNodes.OrderBy(x => x))
        {
            diagnostics.Add(new LiveScriptDiagnostic("cycle", "The node participates in a dependency cycle.", id));
        }

        // Second pass without the cycle nodes. Downstream nodes such as C now get a level, because
        // edges to excluded nodes are not counted.
        List<IReadOnlyList<Guid>> executionLevels = BuildLevels(
            enabledNodeIds.Except(cycleNodes),
            dependencySets,
            dependants);
        Dictionary<Guid, LiveScriptDiagnostic[]> nodeDiagnostics = diagnostics
            .Where(static x => x.NodeId is not null)
            .GroupBy(static x => x.NodeId!.Value)
            .ToDictionary(static x => x.Key, static x => x.ToArray());
        return new LiveScriptGraph(
            nodes,
            dependencySets.ToDictionary(static x => x.Key, static x => x.Value.OrderBy(static y => y).ToArray()),
            dependants.ToDictionary(static x => x.Key, static x => x.Value.OrderBy(static y => y).ToArray()),
            nodeDiagnostics,
            executionLevels,
            producers,
            parameterValues,
            diagnostics);
    }

    /// <summary>
    /// Builds levels in layers from per-node counts of prerequisites inside the included set. For
    /// example, if B needs A and C needs A and B, the counts are A=0, B=1, C=2. That gives [A],
    /// then B drops to 0 and C to 1, giving [B], then C drops to 0, giving [C]. Nodes whose counts
    /// never reach zero are left out.
    /// </summary>
    private static List<IReadOnlyList<Guid>> BuildLevels(
        IEnumerable<Guid> included,
        IReadOnlyDictionary<Guid, HashSet<Guid>> dependencies,
        IReadOnlyDictionary<Guid, HashSet<Guid>> dependants)
    {
        HashSet<Guid> set = included.ToHashSet();
        Dictionary<Guid, int> remaining = set.ToDictionary(
            static x => x,
            id => dependencies[id].Count(set.Contains));
        // SortedSet orders each level by Guid, so the same graph always yields the same levels.
        SortedSet<Guid> ready = new(remaining.Where(static x => x.Value == 0).Select(static x => x.Key));
        List<IReadOnlyList<Guid>> levels = new();
        while (ready.Count > 0)
        {
            Guid[] level = ready.ToArray();
            levels.Add(level);
            // The set is cleared before the level's dependants are processed, so nodes freed now
            // make up the next level rather than this one.
            ready.Clear();
            foreach (Guid id in level)
            {
                // Dependants outside the set have no entry in remaining and are skipped.
                foreach (Guid dependant in dependants[id].Where(set.Contains))
                {
                    if (--remaining[dependant] == 0)
                    {
                        ready.Add(dependant);
                    }
                }
            }
        }
        return levels;
    }

    /// <summary>
    /// Returns true when a depth-first walk, starting from the node's prerequisites and staying
    /// inside the included set, comes back to the node itself. A node that only reaches some other
    /// cycle returns false.
    /// </summary>
    private static bool IsDependencyCycle(
        Guid node,
        IReadOnlyDictionary<Guid, HashSet<Guid>> dependencies,
        HashSet<Guid> included)
    {
        HashSet<Guid> seen = new();
        Stack<Guid> pending = new(dependencies[node].Where(included.Contains));
        while (pending.Count > 0)
        {
            Guid current = pending.Pop();
            if (current == node)
            {
                return true;
            }
            // The seen set stops the walk from looping inside a cycle that does not contain the
            // start node.
            if (seen.Add(current))
            {
                foreach (Guid dependency in dependencies[current].Where(included.Contains))
                {
                    pending.Push(dependency);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The kind string shapes the diagnostic codes, such as invalid_input or duplicate_output.
    /// Duplicates are checked only among valid names, so an invalid name repeated twice is reported
    /// as invalid twice.
    /// </summary>
    private static void ValidateIdentifierList(
        IReadOnlyList<string> values,
        string kind,
        Guid nodeId,
        List<LiveScriptDiagnostic> diagnostics)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string value in values)
        {
            if (!IsIdentifier(value))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    $"invalid_{kind}",
                    $"{kind} name '{value}' is not a valid script identifier.",
                    nodeId,
                    value));
            }
            else if (!seen.Add(value))
            {
                diagnostics.Add(new LiveScriptDiagnostic(
                    $"duplicate_{kind}",
                    $"{kind} '{value}' is declared more than once.",
                    nodeId,
                    value));
            }
        }
    }

    /// <summary>
    /// Accepts a non-empty string that starts with an underscore or a letter accepted by
    /// IsAsciiLetter, and continues with underscores or characters accepted by
    /// IsAsciiLetterOrDigit. Null and empty strings return false.
    /// </summary>
    internal static bool IsIdentifier(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        if (value[0] != '_' && !FrameworkCompatibility.IsAsciiLetter(value[0]))
        {
            return false;
        }
        for (int index = 1; index < value.Length; index++)
        {
            if (value[index] != '_' && !FrameworkCompatibility.IsAsciiLetterOrDigit(value[index]))
            {
                return false;
            }
        }
        return true;
    }
}
