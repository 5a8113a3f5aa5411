/*
 * Builds a tree of cleanup groups from JSON objects, recording each group's parent, the group that
 * lists each node, and each group's members including those of nested child groups. The
 * constructor fills these maps in order, then walks every parent chain so that child or parent
 * cycles throw FormatException before the tree is used. Frames later combines the member lists
 * with node positions into one rectangle per group.
 */
using CoreCleanupGroups = Raven.Core.Services.RavenCleanupGroups;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services;

internal sealed class CleanupGroupTree
{
    internal readonly Dictionary<string, JObject> Groups;
    internal readonly Dictionary<string, string?> Parent;
    internal readonly Dictionary<string, string> Membership = new();
    internal readonly Dictionary<string, List<string>> Closure = new();

    internal CleanupGroupTree(IEnumerable<JObject> groups)
    {
        // A repeated id makes ToDictionary throw.
        Groups = groups.ToDictionary(group => group["id"]!.ToString());
        Parent = Groups.ToDictionary(
            pair => pair.Key,
            pair => Groups.ContainsKey(pair.Value["parentId"]?.ToString() ?? "")
                ? pair.Value["parentId"]!.ToString()
                : null);
        foreach (var pair in Groups)
            foreach (var memberId in CoreCleanupGroups.Ids(pair.Value["memberIds"]))
                Membership[memberId] = pair.Key;
        var visiting = new HashSet<string>();
        List<string> Fill(string id)
        {
            if (Closure.TryGetValue(id, out var cached)) return cached;
            // visiting holds the ids on the current recursion path; meeting one again means a
            // child cycle.
            if (!visiting.Add(id)) throw new FormatException("Nested group cycle: " + id);
            var nodes = CoreCleanupGroups.Ids(Groups[id]["memberIds"]).ToList();
            foreach (var child in CoreCleanupGroups.Ids(Groups[id]["children"]).Where(Groups.ContainsKey))
                nodes.AddRange(Fill(child));
            visiting.Remove(id);
            return Closure[id] = nodes;
        }
        foreach (var id in Groups.Keys) Fill(id);
        // The result is discarded; the call only checks for parent cycles.
        foreach (var id in Groups.Keys) Chain(id);
    }

    internal string? Group(string? node) => node != null && Membership.TryGetValue(node, out var group) ? group : null;

    internal List<string> Chain(string group)
    {
        var chain = new List<string>();
        var seen = new HashSet<string>();
        string? cur = group;
        while (cur != null)
        {
            if (!seen.Add(cur)) throw new FormatException("Nested group parent cycle: " + cur);
            chain.Add(cur);
            cur = Parent.TryGetValue(cur, out var parent) ? parent : null;
        }
        return chain;
    }

    internal Dictionary<string, CanvasRect> Frames(IReadOnlyDictionary<string, CleanupNode> positions)
    {
        var frames = new Dictionary<string, CanvasRect>();
        foreach (var pair in Closure)
        {
            // Members without a position are skipped, so a group with no positioned members gets
            // no frame.
            var rect = CanvasRect.Union(pair.Value.Where(positions.ContainsKey).Select(member => (CanvasRect?)positions[member].Box), 0d);
            if (rect.HasValue) frames[pair.Key] = rect.Value;
        }
        return frames;
    }
}
