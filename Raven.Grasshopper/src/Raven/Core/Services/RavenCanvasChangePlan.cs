/*
 * Turns a previous canvas layout and a candidate layout into a change plan that can be reviewed,
 * and fingerprints canvases so a plan stays tied to the layouts it came from. Build works on a
 * clone of the candidate. It first rewrites carried-over Bounds on moved nodes into size and pivot
 * fields. It then lists one item per node or group named in the violations, each with its boxes
 * and a field-by-field diff, plus the wire additions and removals that touch those items or their
 * group members. Key hashes each canvas's sorted authored content, and Build stamps both hashes
 * onto the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services;

internal static class RavenCanvasChangePlan
{
    /// <summary>
    /// Nodes and groups are sorted by id with ordinal comparison before hashing, so a canvas whose
    /// arrays are stored in a different order gives the same key; zones are hashed in their stored
    /// order. Nodes contribute authored content, location and bounds, while groups contribute only
    /// authored content.
    /// </summary>
    internal static string Key(JObject canvas)
    {
        static JObject Object(JObject o) => new()
        {
            ["content"] = RavenCanvasAuthority.Authored(o), ["location"] = o["CanvasLocation"]?.DeepClone(), ["bounds"] = RavenLayoutGraph.Box(o)?.Json()
        };
        return RavenCanvasSettings.Hash(new JObject
        {
            ["nodes"] = new JArray(RavenLayoutGraph.Objects(canvas["Nodes"]).OrderBy(RavenLayoutGraph.Id, StringComparer.Ordinal).Select(Object)),
            ["groups"] = new JArray(RavenLayoutGraph.Objects(canvas["Groups"]).OrderBy(RavenLayoutGraph.Id, StringComparer.Ordinal).Select(RavenCanvasAuthority.Authored)),
            ["zones"] = canvas["Zones"]?.DeepClone()
        });
    }
    internal static JObject Build(JObject previous, JObject candidate, JArray violations)
    {
        // The candidate is cloned because the loop below edits its geometry, so the caller's
        // object is left as given; Key(candidate) at the end hashes that unedited object, not the
        // rewritten clone.
        RavenLayoutGraph before = new(previous), after = new((JObject)candidate.DeepClone());
        foreach (KeyValuePair<string, JObject> change in after.Nodes)
        {
            // Only nodes that exist in both layouts, have both points and the old layout's Bounds
            // geometry, and actually moved or changed geometry are rewritten; new Bounds are the
            // proposal and stay.
            if (RavenLayoutGraph.Point(change.Value) is not (double x, double y) || !before.Nodes.TryGetValue(change.Key, out JObject old) || RavenLayoutGraph.Point(old) is not (double ox, double oy) || change.Value["Geometry"] is not JObject geometry || geometry["Bounds"] is not JObject bounds || !JToken.DeepEquals(bounds, old["Geometry"]?["Bounds"]) || RavenLayoutGraph.Box(old) is not CanvasRect box || x == ox && y == oy && JToken.DeepEquals(geometry, old["Geometry"]))
                continue;
            // Only missing size and pivot fields are filled from the old box, so the pivot keeps
            // the box's offset from the point. For example, a box at X 100 with the old point at
            // 120 gives PivotDX -20.
            geometry["W"] ??= box.Width; geometry["H"] ??= box.Height; geometry["PivotDX"] ??= box.X - ox; geometry["PivotDY"] ??= box.Y - oy; geometry.Remove("Bounds");
        }
        // A violation without a node value is counted under the empty id. The set removes
        // duplicate ids, so each id yields at most one item.
        HashSet<string> flaggedIds = new(RavenLayoutGraph.Objects(violations).Select(v => v["node"]?.ToString() ?? ""));
        Dictionary<string, CanvasRect?> oldFrames = before.Frames(), newFrames = after.Frames();
        JArray items = new();
        JArray wires = new();
        foreach (string id in flaggedIds.OrderBy(s => s, StringComparer.Ordinal))
        {
            before.Nodes.TryGetValue(id, out JObject oldNode);
            after.Nodes.TryGetValue(id, out JObject newNode);
            // An id known as a group in either layout is looked up among groups, overriding any
            // node match, and its boxes come from the layouts' frames rather than from its own
            // geometry.
            bool group = before.Groups.ContainsKey(id) || after.Groups.ContainsKey(id); if (group) { before.Groups.TryGetValue(id, out oldNode); after.Groups.TryGetValue(id, out newNode); }
            if (newNode is null && oldNode is null) continue;
            static CanvasRect? Box(JObject o, bool group, Dictionary<string, CanvasRect?> frames, string id) => o is null ? null : group ? frames[id] : RavenLayoutGraph.Box(o);
            CanvasRect? current = Box(oldNode, group, oldFrames, id), proposed = Box(newNode, group, newFrames, id);
            JArray fields = new();
            // Walks both authored trees in step and records one field entry per leaf difference,
            // with paths such as Geometry.W or Inputs[0].Name. Connections are skipped because
            // wires are diffed separately. Beyond depth 12, or for arrays of unequal length or 128
            // or more entries, the whole differing value is recorded as one field.
            void Walk(JToken old, JToken next, string path, int depth)
            {
                if (JToken.DeepEquals(old, next)) return;
                if (depth < 12 && old is JObject oo && next is JObject no)
                {
                    foreach (string p in oo.Properties().Select(p => p.Name).Union(no.Properties().Select(p => p.Name)))
                        if (p != "Connections") Walk(oo[p], no[p], path.Length == 0 ? p : path + "." + p, depth + 1);
                    return;
                }
                if (depth < 12 && old is JArray oa && next is JArray na && oa.Count == na.Count && oa.Count < 128)
                {
                    for (int k = 0; k < oa.Count; k++) Walk(oa[k], na[k], path + "[" + k + "]", depth + 1);
                    return;
                }
                // Absent values and JSON null show as (not set), strings appear unquoted, and
                // other values appear as compact JSON. Line breaks become spaces, and text over
                // 120 characters is cut to 117 plus an ellipsis.
                static string Short(JToken value)
                {
                    string s = (value == null || value.Type == JTokenType.Null ? "(not set)" : value.Type == JTokenType.String ? value.ToString() : value.ToString(Formatting.None));
                    s = s.Replace("\r", " ").Replace("\n", " "); return s.Length <= 120 ? s : s[..117] + "...";
                }
                fields.Add(new JObject { ["field"] = path, ["before"] = Short(old), ["after"] = Short(next) });
            }
            // Created and deleted items get an empty field list and carry only their boxes.
            if (newNode is not null && oldNode is not null)
                Walk(RavenCanvasAuthority.Authored(oldNode), RavenCanvasAuthority.Authored(newNode), "", 0);
            // The label falls back from Nickname to Name to the id.
            items.Add(new JObject
            {
                ["id"] = id, ["group"] = group, ["label"] = (oldNode ?? newNode)["Nickname"]?.DeepClone() ?? (oldNode ?? newNode)["Name"]?.DeepClone() ?? new JValue(id), ["action"] = oldNode is null ? "create" : newNode is null ? "delete" : "change", ["current"] = current?.Json(), ["proposed"] = proposed?.Json(), ["fields"] = fields,
                ["reasons"] = new JArray(RavenLayoutGraph.Objects(violations).Where(v => (v["node"])?.ToString() == id).Select(v => (JToken)v.DeepClone()))
            });
        }
        // Wires are reported when either end is a flagged id or a member of a flagged group in
        // either layout.
        HashSet<string> connected = new(flaggedIds);
        foreach (string id in flaggedIds)
        {
            if (before.Members.TryGetValue(id, out HashSet<string> old)) connected.UnionWith(old);
            if (after.Members.TryGetValue(id, out HashSet<string> next)) connected.UnionWith(next);
        }
        // Keys each connection by its input's position, its compact JSON and its occurrence count
        // on that input, so the second identical link on input 0 gets a key ending in 1 and stays
        // distinct. A connection whose JSON changes in any property appears as one removal plus
        // one addition.
        static Dictionary<string, JObject> Edges(JObject n, string id)
        {
            Dictionary<string, JObject> r = new(); int i = 0;
            foreach (JObject input in RavenLayoutGraph.Objects(n?["Inputs"]))
            {
                Dictionary<string, int> seen = new();
                foreach (JObject c in RavenLayoutGraph.Objects(input["Connections"]))
                {
                    string k = c.ToString(Formatting.None); int start = seen.TryGetValue(k, out int n0) ? n0 : 0; seen[k] = start + 1;
                    r[i + ":" + k + ":" + start] = new JObject { ["source"] = c["NodeID"]?.DeepClone(), ["port"] = c["ParamName"]?.DeepClone(), ["target"] = id, ["input"] = input["Name"]?.DeepClone() };
                }
                i++;
            }
            return r;
        }
        void Wire(JObject link, string action, RavenLayoutGraph graph, string id)
        {
            if (!connected.Contains(id) && !connected.Contains(link["source"]?.ToString() ?? "")) return;
            graph.Nodes.TryGetValue(link["source"]?.ToString() ?? "", out JObject sourceNode); graph.Nodes.TryGetValue(id, out JObject targetNode);
            // Removed wires take endpoint boxes from the old layout and added wires from the new
            // one; an endpoint absent from that layout gets null.
            link["action"] = action; link["from"] = sourceNode is null ? null : RavenLayoutGraph.Box(sourceNode)?.Json(); link["to"] = targetNode is null ? null : RavenLayoutGraph.Box(targetNode)?.Json();
            wires.Add(link);
        }
        // Only node inputs are scanned, so a node present in just one layout reports all its
        // connections as removed or as added.
        foreach (string id in before.Nodes.Keys.Union(after.Nodes.Keys))
        {
            before.Nodes.TryGetValue(id, out JObject jOld);
            after.Nodes.TryGetValue(id, out JObject jNew);
            Dictionary<string, JObject> jOldLinks = Edges(jOld, id), jNewLinks = Edges(jNew, id);
            foreach (string k in jOldLinks.Keys.Except(jNewLinks.Keys)) Wire(jOldLinks[k], "remove", before, id);
            foreach (string k in jNewLinks.Keys.Except(jOldLinks.Keys)) Wire(jNewLinks[k], "add", after, id);
        }
        // Complete requires at least one item and one item per flagged id, so ids absent from both
        // layouts make it false, as do no violations at all. Each item also needs a current box
        // unless it is created and a proposed box unless it is deleted, and every wire needs both
        // endpoint boxes.
        bool complete = items.Count > 0 && items.Count == flaggedIds.Count && RavenLayoutGraph.Objects(items).All(i => (i["action"].ToString() == "create" || i["current"] is JArray) && (i["action"].ToString() == "delete" || i["proposed"] is JArray)) && RavenLayoutGraph.Objects(wires).All(w => w["from"] is JArray && w["to"] is JArray);
        return new JObject { ["items"] = items, ["wires"] = wires, ["complete"] = complete, ["baselineRevision"] = Key(previous), ["proposalRevision"] = Key(candidate) };
    }
}
