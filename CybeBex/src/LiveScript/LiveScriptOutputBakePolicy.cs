namespace CybeBex.LiveScript;

/// <summary>
/// Tracks the node instances whose outputs are baked; adding instances is a set union.
/// </summary>
internal static class LiveScriptOutputBakePolicy
{
    /// <summary>
    /// A node instance is allowed to run only when its id is not in the baked list.
    /// </summary>
    internal static bool Allows(LiveScriptNodeDefinition node, Guid instanceId) =>
        !node.BakedInstances.Contains(instanceId);

    internal static LiveScriptNodeDefinition Add(
        LiveScriptNodeDefinition node,
        IEnumerable<Guid> instanceIds)
    {
        // Ids are de-duplicated and sorted, so adding the same ids again gives an identical array
        // and stable stored JSON.
        return node with
        {
            BakedInstances = node.BakedInstances
                .Concat(instanceIds)
                .Distinct()
                .OrderBy(id => id)
                .ToArray()
        };
    }
}
