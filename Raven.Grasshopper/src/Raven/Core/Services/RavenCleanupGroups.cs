/*
 * Lays out a canvas of components stored as JSON, either as one flat graph or group by group.
 * Layout indexes objects by instanceGuid, maps output ports to their owners, and visits nested
 * groups children first. For each group, Build turns its members and its child groups into a
 * rewritten JSON snippet, with each child group standing in as a synthetic block of its already
 * laid-out size. The flat Cleanup arranges that snippet, and a column pass and a void-closing pass
 * are kept only where metrics do not get worse. Wires that leave a scope go to one shared
 * external-feed block, which is dropped after layout. The root blocks are then laid out together
 * or anchored near their members, and block offsets are expanded recursively into absolute node
 * positions.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Raven.Core.Services
{
    /// <summary>
    /// Its only state is the settings that Flat passes to RavenCleanupStages; Layout keeps
    /// everything else in locals, so one instance can serve repeated calls.
    /// </summary>
    internal sealed class RavenCleanupGroups
    {
        // A temporary representative for every remaining external source.
        internal const string ExternalFeed = "ext:feed";
        /// <summary>
        /// Id of the synthetic group that Layout creates to hold ungrouped top-level objects when
        /// arrangeGroups is set.
        /// </summary>
        private const string LooseScope = "__loose__";

        /// <summary>
        /// Read only by Flat, which Build calls once per scope.
        /// </summary>
        private readonly RavenCanvasSettings _settings;
        internal RavenCleanupGroups(RavenCanvasSettings settings) { _settings = settings; }

        /// <summary>
        /// Objects and Ids pass straight through to RavenLayoutGraph, so these helpers enumerate
        /// JSON objects and ids the same way the layout graph does.
        /// </summary>
        internal static IEnumerable<JObject> Objects(JToken token)
        {
            return RavenLayoutGraph.Objects(token);
        }

        internal static IEnumerable<string> Ids(JToken token)
        {
            return RavenLayoutGraph.Ids(token);
        }

        /// <summary>
        /// Keys each entry of inspection["objects"] by its instanceGuid; ToDictionary throws
        /// ArgumentException if two objects share a guid.
        /// </summary>
        internal static Dictionary<string, JObject> Index(JObject inspection)
        {
            return Objects(inspection["objects"]).ToDictionary(o => o["instanceGuid"].ToString());
        }

        /// <summary>
        /// Maps each output-port guid to the object that exposes it and each object id to itself,
        /// so a wire source resolves whether it names a port or a whole object. The ContainsKey
        /// guard keeps a port mapping already stored under a colliding key, while a later output
        /// with the same guid overwrites the earlier owner.
        /// </summary>
        internal static Dictionary<string, string> Owners(IReadOnlyDictionary<string, JObject> objects)
        {
            var owners = new Dictionary<string, string>();
            foreach (var entry in objects)
            {
                foreach (var output in Objects(entry.Value["outputs"]))
                    owners[output["instanceGuid"].ToString()] = entry.Key;
                if (!owners.ContainsKey(entry.Key))
                    owners[entry.Key] = entry.Key;
            }
            return owners;
        }

        /// <summary>
        /// Example: width 200 and height 80 put the output pivot at (200, 40) and the input pivot
        /// at (0, 40). A feed block has no input, so it can only appear as a wire source; a group
        /// block's single input starts empty and the caller fills its sources.
        /// </summary>
        internal static JObject Block(string id, double width, double height, bool feed = false)
        {
            return new JObject
            {
                ["index"] = id,
                ["instanceGuid"] = id,
                ["name"] = feed ? "External" : "Group",
                ["nickName"] = feed ? "External" : "Group",
                ["objectTypeName"] = feed ? "ExternalFeed" : "GroupBox",
                ["bounds"] = new JObject { ["x"] = 0.0, ["y"] = 0.0, ["width"] = width, ["height"] = height },
                ["pivot"] = new JObject { ["x"] = width / 2.0, ["y"] = height / 2.0 },
                ["inputs"] = feed ? new JArray() : new JArray(new JObject {
                    ["index"] = "0",
                    ["name"] = "In",
                    ["nickName"] = "In",
                    ["sources"] = new JArray(),
                    ["pivot"] = new JObject { ["x"] = 0.0, ["y"] = height / 2.0 }
                }),
                ["outputs"] = new JArray(new JObject {
                    ["index"] = "0",
                    ["name"] = "Out",
                    ["nickName"] = "Out",
                    ["instanceGuid"] = id + ":out:0",
                    ["pivot"] = new JObject { ["x"] = width, ["y"] = height / 2.0 }
                }),
                ["memberIds"] = new JArray()
            };
        }

        /// <summary>
        /// Makes the selection stand alone. Sources with an unknown owner or owned by the same
        /// object are dropped, sources owned inside the selection are kept, and every other source
        /// becomes one reference to the external feed per input. Each id must be a key of objects,
        /// and a repeated id yields repeated copies.
        /// </summary>
        internal static JObject Subgraph(IReadOnlyDictionary<string, JObject> objects, IEnumerable<string> members)
        {
            var selected = members.ToList();
            var set = new HashSet<string>(selected);
            var owners = Owners(objects);
            var snippets = new JArray();
            bool external = false;
            foreach (var id in selected)
            {
                var copy = (JObject)objects[id].DeepClone();
                foreach (var input in Objects(copy["inputs"]))
                {
                    var sources = new List<string>();
                    foreach (var source in Ids(input["sources"]))
                    {
                        string owner;
                        if (!owners.TryGetValue(source, out owner) || owner == id) continue;
                        if (set.Contains(owner)) sources.Add(source);
                        else
                        {
                            external = true;
                            // Several outside sources on one input collapse into a single wire to
                            // the feed.
                            if (!sources.Contains(ExternalFeed + ":out:0")) sources.Add(ExternalFeed + ":out:0");
                        }
                    }
                    input["sources"] = new JArray(sources);
                }
                snippets.Add(copy);
            }
            if (external) snippets.Add(Block(ExternalFeed, 20, 20, true));
            return new JObject { ["objects"] = snippets };
        }

        /// <summary>
        /// CleanupNode.Copy runs per entry, so moving the result leaves the caller's positions
        /// untouched.
        /// </summary>
        internal static Dictionary<string, CleanupNode> Copy(IReadOnlyDictionary<string, CleanupNode> nodes)
        {
            return nodes.ToDictionary(p => p.Key, p => p.Value.Copy());
        }

        /// <summary>
        /// Works on a copy. Nodes are scanned left to right, and a node starts a new cluster when
        /// it lies more than tolerance to the right of the cluster's first node. Each cluster takes
        /// the mean X of its members. Example with tolerance 40 and X values 0, 30, 50, 100: 0 and
        /// 30 both become 15, while 50 and 100 stay as they are, because 50 − 0 exceeds 40.
        /// </summary>
        internal static Dictionary<string, CleanupNode> ColumnAlign(Dictionary<string, CleanupNode> nodes, double tolerance = 40)
        {
            var result = Copy(nodes);
            var cluster = new List<CleanupNode>();
            // finish reads the shared cluster list, so it must run before each Clear and once more
            // after the loop to handle the last cluster.
            Action finish = delegate {
                if (cluster.Count == 0) return;
                var x = RavenLayoutNumbers.Sum(cluster.Select(n => n.X)) / cluster.Count;
                foreach (var node in cluster) result[node.Id].X = x;
            };
            foreach (var node in nodes.Values.OrderBy(n => n.X))
            {
                // Distance is measured from cluster[0], the leftmost member, so a chain of small
                // steps cannot stretch one column past tolerance.
                if (cluster.Count > 0 && node.X - cluster[0].X > tolerance) { finish(); cluster.Clear(); }
                cluster.Add(node);
            }
            finish();
            return result;
        }

        /// <summary>
        /// A null sub, which Build returns for a lone occupant, returns the input unchanged.
        /// Otherwise the pass is either column alignment or CloseVoids on a copy. The result is
        /// rejected, and the input dictionary itself returned, if wire cost rises by more than
        /// 1e-9, overlaps increase, or more wires run backward.
        /// </summary>
        internal static Dictionary<string, CleanupNode> Tidy(Dictionary<string, CleanupNode> nodes, JArray sub, bool columns)
        {
            if (sub == null) return nodes;
            // The metrics need wires, so a graph is rebuilt from just the snippet objects that
            // have positions here, which leaves out the external feed that Build removed.
            var graph = new RavenCleanupGraph(new JObject { ["objects"] = new JArray(Objects(sub).Where(o => nodes.ContainsKey(o["instanceGuid"].ToString()))) });
            var result = columns ? ColumnAlign(nodes) : Copy(nodes);
            if (!columns) RavenCleanupStages.CloseVoids(result, 60, 100);
            if (RavenCleanupMetrics.Cost(result, graph.Wires) > RavenCleanupMetrics.Cost(nodes, graph.Wires) + 1e-9 ||
                RavenCleanupMetrics.Overlaps(result) > RavenCleanupMetrics.Overlaps(nodes) ||
                RavenCleanupMetrics.Backward(result, graph.Wires) > RavenCleanupMetrics.Backward(nodes, graph.Wires)) result = nodes;
            return result;
        }

        /// <summary>
        /// Mutates nodes in place. The pair order is fixed once, sorted by Y, then X, then id. For
        /// each intersecting pair, the lower node is dropped to 6 units below the upper node's
        /// bottom; on equal Y the later node moves. At most 8 passes run, and the loop stops early
        /// after a pass that moves nothing.
        /// </summary>
        internal static void NudgeApart(Dictionary<string, CleanupNode> nodes)
        {
            var ids = nodes.Keys.OrderBy(g => nodes[g].Y).ThenBy(g => nodes[g].X).ThenBy(g => g, StringComparer.Ordinal).ToList();
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                for (int i = 0; i < ids.Count; i++)
                    for (int j = i + 1; j < ids.Count; j++)
                    {
                        var a = nodes[ids[i]]; var b = nodes[ids[j]];
                        if (!a.Box.Intersects(b.Box)) continue;
                        var lower = b.Y >= a.Y ? b : a; var upper = b.Y >= a.Y ? a : b;
                        lower.Y = upper.Y + upper.H + 6; moved = true;
                    }
                if (!moved) break;
            }
        }

        // --- straight Cleanup: one graph ------------------

        internal Dictionary<string, CleanupNode> Flat(JObject inspection)
        {
            // Build calls this on each scope's rewritten snippets, and Layout falls back to it for
            // the whole inspection whenever the grouped path cannot proceed.
            var graph = new RavenCleanupGraph(inspection);
            return new RavenCleanupStages(_settings, graph.TagRow, graph.TagColumn).Layout(graph);
        }

        // --- the visual groups: lay out by content ----------
        //
        // Arrange every group in its own scope with the straight Cleanup,
        // bottom-up: each group's members and its child groups are laid out
        // locally, each child group taking part as a single block of its
        // laid-out size, and the layer above repeats the process.
        internal Dictionary<string, CleanupNode> Layout(JObject inspection, bool arrangeGroups = false, IEnumerable<string> fresh = null)
        {
            // With arrangeGroups set, the root groups and loose nodes are laid out afresh;
            // otherwise each root group stays near its members' current place. Ids in fresh are
            // ignored when anchoring a group and rule out keeping a group's old arrangement.
            var objects = Index(inspection);
            // All sizes and every final node copy come from this graph of the whole inspection.
            var originalNodes = new RavenCleanupGraph(inspection).Nodes;
            // A group with neither members nor children is dropped here, so it cannot act as a
            // parent either.
            var groups = Objects(inspection["groups"]).Where(g => Ids(g["memberIds"]).Any() || Ids(g["children"]).Any()).ToList();
            if (groups.Count == 0) return Flat(inspection);
            var byId = groups.ToDictionary(g => g["id"].ToString());
            // Only links that name a surviving group are kept, so a group whose parentId is
            // unknown becomes a root.
            var children = byId.ToDictionary(p => p.Key, p => Ids(p.Value["children"]).Where(byId.ContainsKey).ToList());
            var parent = byId.ToDictionary(p => p.Key, p => byId.ContainsKey(p.Value["parentId"]?.ToString() ?? "") ? p.Value["parentId"].ToString() : null);
            var memberOf = new Dictionary<string, string>();
            // An object listed by several groups belongs to the last one, because later
            // assignments overwrite earlier ones.
            foreach (var g in groups) foreach (var m in Ids(g["memberIds"]).Where(objects.ContainsKey)) memberOf[m] = g["id"].ToString();
            if (memberOf.Count == 0) return Flat(inspection);

            var roots = byId.Keys.Where(g => parent[g] == null).ToList();
            var freshSet = new HashSet<string>(fresh ?? Array.Empty<string>());
            // Layout-only loose scope: when arranging groups, gather the ungrouped
            // top-level nodes into one scope of their own.
            var looseOcc = objects.Keys.Where(g => !memberOf.ContainsKey(g)).ToList();
            // With only one ungrouped object no synthetic scope is made, and that object joins the
            // root layout directly.
            if (arrangeGroups && looseOcc.Count > 1)
            {
                byId[LooseScope] = new JObject { ["id"] = LooseScope, ["memberIds"] = new JArray(looseOcc), ["children"] = new JArray() };
                children[LooseScope] = new List<string>();
                parent[LooseScope] = null;
                roots.Add(LooseScope);
                foreach (var m in looseOcc) memberOf[m] = LooseScope;
            }

            var owners = Owners(objects);
            var order = new List<string>();
            var visiting = new HashSet<string>();
            var visited = new HashSet<string>();
            foreach (var root in roots) Visit(root);
            // Visit descends only from roots, so groups that name each other as parents have no
            // root and stay unvisited; this check turns that case into an error.
            if (visited.Count != byId.Count) throw new FormatException("Nested groups contain a cycle or disconnected parent relationship.");

            var subtree = new Dictionary<string, List<string>>();
            // Because order is post-order, each child's subtree exists before its parent needs it;
            // subtree collects object ids at any depth.
            foreach (var group in order) subtree[group] = Ids(byId[group]["memberIds"]).Where(objects.ContainsKey).Concat(children[group].SelectMany(c => subtree[c])).ToList();
            // inner holds each group's occupant offsets from its top-left corner, and sizes holds
            // its padded size. Both fill in post-order, so a parent's Build can size its child
            // blocks.
            var inner = new Dictionary<string, Dictionary<string, (double X, double Y)>>();
            var sizes = new Dictionary<string, (double W, double H)>();

            foreach (var group in order)
            {
                var own = Ids(byId[group]["memberIds"]).Where(objects.ContainsKey).ToList();
                var scribbles = own.Where(m => objects[m]["objectTypeName"]?.ToString() == "Scribble" || (objects[m]["qualifiedName"]?.ToString() ?? "").IndexOf("scribble", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // Scribbles are layout annotations, not data sources.  Keep
                // them in the group, but outside the data pass.
                var data = own.Except(scribbles).ToList();
                // Child groups join as "grp:" ids, which Build, Size and PlaceOcc resolve through
                // sizes and inner.
                var occ = data.Concat(children[group].Select(c => "grp:" + c)).ToList();
                // A group made only of scribbles lays them out as ordinary occupants and skips the
                // header stacking.
                if (occ.Count == 0) { occ = own; scribbles.Clear(); }
                var built = Build(group, occ);
                var snippets = built.Item2;
                var pos = built.Item1;
                // An empty result abandons grouping for the whole inspection, not just this group.
                if (pos.Count == 0) return Flat(inspection);
                // Column alignment runs first and void closing second, each kept only if Tidy's
                // checks pass.
                pos = Tidy(Tidy(pos, snippets, true), snippets, false);

                // An untouched group without child groups keeps its original
                // arrangement when that is cheaper than the fresh layout.
                if (snippets != null && children[group].Count == 0 && !pos.Keys.Any(freshSet.Contains) && pos.Keys.All(originalNodes.ContainsKey))
                {
                    // The old positions are copied and scored on the same wires as the new layout.
                    // NudgeApart clears any overlaps they carry before the void-closing pass,
                    // which Tidy can still reject.
                    var atomic = pos.Keys.ToDictionary(m => m, m => originalNodes[m].Copy());
                    var atomicGraph = new RavenCleanupGraph(new JObject { ["objects"] = new JArray(Objects(snippets).Where(o => pos.ContainsKey(o["instanceGuid"].ToString()))) });
                    if (RavenCleanupMetrics.Cost(atomic, atomicGraph.Wires) < RavenCleanupMetrics.Cost(pos, atomicGraph.Wires) - 1e-9)
                    {
                        NudgeApart(atomic);
                        pos = Tidy(atomic, snippets, false);
                    }
                }
                // A lone occupant gets no frame: it sits at offset (0, 0) and the group takes its
                // exact size, so a group wrapping a single child group collapses to that child's
                // size.
                if (pos.Count == 1 && scribbles.Count == 0)
                {
                    var only = pos.Keys.First();
                    inner[group] = new Dictionary<string, (double X, double Y)> { [only] = (0, 0) };
                    sizes[group] = Size(only);
                    continue;
                }
                // The frame adds a 12-unit margin on each side, stacks scribbles at the top left
                // with 8 units between them, and shifts the data layout below them. Example:
                // content spanning 200 by 100 with one scribble 250 wide and 20 high gives headerH
                // 28 and a size of 274 by 152.
                var minX = pos.Values.Min(n => n.X); var minY = pos.Values.Min(n => n.Y);
                var maxX = pos.Max(p => p.Value.X + Size(p.Key).W); var maxY = pos.Max(p => p.Value.Y + Size(p.Key).H);
                var headerH = 0.0;
                var table = new Dictionary<string, (double X, double Y)>();
                foreach (var label in scribbles) { table[label] = (12, 12 + headerH); headerH += originalNodes[label].H + 8; }
                foreach (var p in pos) table[p.Key] = (p.Value.X - minX + 12, p.Value.Y - minY + 12 + headerH);
                inner[group] = table;
                sizes[group] = (Math.Max(maxX - minX, (scribbles.Count == 0 ? 0.0 : scribbles.Max(m => originalNodes[m].W))) + 24, maxY - minY + headerH + 24);
            }

            Dictionary<string, CleanupNode> groupOutput;
            if (arrangeGroups)
            {
                // When the loose scope exists, every ungrouped object is already in memberOf, so
                // this list holds only root blocks; otherwise ungrouped objects sit beside the
                // blocks at top level.
                var rootBuild = Build(null, objects.Keys.Where(g => !memberOf.ContainsKey(g)).Concat(roots.Select(r => "grp:" + r)).ToList());
                if (rootBuild.Item1.Count == 0) return Flat(inspection);
                // Only the column pass is tried at root level.
                groupOutput = Tidy(rootBuild.Item1, rootBuild.Item2, true);
            }
            else
            {
                groupOutput = new Dictionary<string, CleanupNode>();
                foreach (var group in roots)
                {
                    var blockId = "grp:" + group;
                    // The block's anchor comes from the original positions of all objects under
                    // this root.
                    var members = subtree[group].Select(m => originalNodes[m]).ToList();
                    if (members.Count > 0)
                    {
                        // Fresh members are left out of the anchor unless every member is fresh.
                        var settledMembers = members.Where(n => !freshSet.Contains(n.Id)).ToList();
                        if (settledMembers.Count == 0) settledMembers = members;
                        // ElementAt(Count / 2) picks the upper median of the centre points, for
                        // example the third of five or the second of two.
                        var mx = settledMembers.Select(n => n.X + n.W / 2).OrderBy(x => x).ElementAt(settledMembers.Count / 2);
                        var my = settledMembers.Select(n => n.Y + n.H / 2).OrderBy(y => y).ElementAt(settledMembers.Count / 2);
                        Func<CleanupNode, double> dist = n => Math.Abs(n.X + n.W / 2 - mx) + Math.Abs(n.Y + n.H / 2 - my);
                        // Members far from the median centre are ignored when anchoring, so one
                        // stray node cannot drag the group. Example: distances 0, 50 and 2000 give
                        // a median of 50 and a cut of max(400, 150) = 400, so the member at 2000
                        // is ignored.
                        var cut = Math.Max(400.0, 3 * settledMembers.Select(dist).OrderBy(d => d).ElementAt(settledMembers.Count / 2));
                        var tight = settledMembers.Where(n => dist(n) <= cut).ToList(); if (tight.Count == 0) tight = settledMembers;
                        // The anchor is the top-left of the tight members; PlaceOcc adds inner
                        // offsets, which already include the 12-unit margin.
                        groupOutput[blockId] = new CleanupNode { Id = blockId, X = tight.Min(n => n.X), Y = tight.Min(n => n.Y) };
                    }
                }
                // In this mode ungrouped objects keep their original positions.
                foreach (var id in objects.Keys.Where(g => !memberOf.ContainsKey(g))) groupOutput[id] = originalNodes[id].Copy();
            }

            var output = new Dictionary<string, CleanupNode>();
            // Each block expands into absolute node copies in output, recursing through nested
            // groups.
            foreach (var item in groupOutput) PlaceOcc(item.Key, item.Value.X, item.Value.Y);
            if (!arrangeGroups)
            {
                // Up to 10 passes separate overlapping root groups; ungrouped nodes take no part
                // in this loop.
                for (int pass = 0; pass < 10; pass++)
                {
                    var moved = false;
                    for (int i = 0; i < roots.Count; i++)
                    {
                        string a = roots[i];
                        var ba = RectOf(a);
                        if (!ba.HasValue) continue;
                        foreach (string b in roots.Skip(i + 1))
                        {
                            var bb = RectOf(b);
                            if (!bb.HasValue || !ba.Value.Intersects(bb.Value)) continue;
                            var aa = ba.Value; var box = bb.Value;
                            // The push goes along the axis with the smaller overlap. The group
                            // starting further right, or lower, moves by that overlap plus 30, and
                            // b moves when both start at the same coordinate; all of its placed
                            // members move with it.
                            double ox = Math.Min(aa.Right, box.Right) - Math.Max(aa.X, box.X);
                            double oy = Math.Min(aa.Bottom, box.Bottom) - Math.Max(aa.Y, box.Y);
                            string cut = ox <= oy ? (box.X >= aa.X ? b : a) : (box.Y >= aa.Y ? b : a);
                            foreach (var m in subtree[cut].Where(output.ContainsKey))
                            { if (ox <= oy) output[m].X += ox + 30; else output[m].Y += oy + 30; }
                            moved = true;
                        }
                    }
                    if (!moved) break;
                }
            }
            return output;

            // Depth-first post-order: the visiting set detects cycles through children, and
            // visited makes a group reachable from two parents appear in order only once.
            void Visit(string g)
            {
                if (visited.Contains(g)) return;
                if (!visiting.Add(g)) throw new FormatException("Nested group cycle: " + g);
                foreach (var child in children[g]) Visit(child);
                visiting.Remove(g); visited.Add(g); order.Add(g);
            }

            // Returns what stands for node inside scope: the node itself if it is a direct member,
            // the "grp:" block of the child group that contains it, or null if it lies outside.
            // Ungrouped nodes count only at top level. Example: a node in C, where C's parent is B
            // and B's parent is A, gives "grp:B" for scope A and "grp:A" for scope null.
            string Scope(string scope, string node)
            {
                string owner;
                if (node == null || !memberOf.TryGetValue(node, out owner)) return scope == null ? node : null;
                if (owner == scope) return node;
                var seen = new HashSet<string>();
                while (parent[owner] != null && parent[owner] != scope) { if (!seen.Add(owner)) throw new FormatException("Nested group parent cycle."); owner = parent[owner]; }
                return parent[owner] == scope ? "grp:" + owner : null;
            }

            // One group's innards: its members plus its child-group blocks.
            (Dictionary<string, CleanupNode>, JArray) Build(string scope, List<string> occupants)
            {
                // A single plain occupant needs no layout; returning null for the snippets tells
                // Tidy and the old-arrangement check to skip.
                if (occupants.Count == 1 && !occupants[0].StartsWith("grp:", StringComparison.Ordinal))
                {
                    var node = originalNodes[occupants[0]].Copy(); node.X = node.Y = 0;
                    return (new Dictionary<string, CleanupNode> { [node.Id] = node }, null);
                }
                var snippets = new JArray();
                bool external = false;
                var occupantSet = new HashSet<string>(occupants);
                foreach (var occ in occupants)
                {
                    if (occ.StartsWith("grp:", StringComparison.Ordinal))
                    {
                        // The block's one input gathers every source read anywhere in the child's
                        // subtree except those that also map to this block, de-duplicated, so the
                        // block is laid out like one component fed by everything its contents
                        // read.
                        var cid = occ.Substring(4);
                        var size = sizes[cid];
                        var block = Block(occ, size.W, size.H);
                        var blockSources = new List<string>();
                        foreach (var desc in subtree[cid])
                            foreach (var input in Objects(objects[desc]["inputs"]))
                                foreach (var source in Ids(input["sources"]))
                                { if (Scope(scope, OwnerOf(source)) == occ) continue; var endpoint = Endpoint(source, scope, ref external); if (!blockSources.Contains(endpoint)) blockSources.Add(endpoint); }
                        block["inputs"][0]["sources"] = new JArray(blockSources);
                        snippets.Add(block);
                        continue;
                    }
                    var copy = (JObject)objects[occ].DeepClone();
                    foreach (var input in Objects(copy["inputs"]))
                    {
                        var sources = new List<string>();
                        foreach (var source in Ids(input["sources"]))
                        {
                            // A source owned by the occupant itself is dropped. Unknown or outside
                            // owners map to null and become the feed. A member inside a child
                            // group is replaced by that block's output, and a source mapped to a
                            // non-occupant, such as a scribble, is dropped.
                            string owner = OwnerOf(source);
                            if (owner == occ) continue;
                            string mapped = Scope(scope, owner);
                            if (mapped == null)
                            {
                                external = true;
                                if (!sources.Contains(ExternalFeed + ":out:0")) sources.Add(ExternalFeed + ":out:0");
                            }
                            else if (occupantSet.Contains(mapped)) sources.Add(mapped == owner ? source : mapped + ":out:0");
                        }
                        input["sources"] = new JArray(sources);
                    }
                    snippets.Add(copy);
                }
                // The feed takes part in the flat layout and is then removed, so it never becomes
                // a placed node.
                if (external) snippets.Add(Block(ExternalFeed, 20, 20, true));
                var arranged = Flat(new JObject { ["objects"] = snippets });
                arranged.Remove(ExternalFeed);
                return (arranged, snippets);
            }

            // Returns null for a port not in owners; Scope maps null to outside.
            string OwnerOf(string port) { string owner; return owners.TryGetValue(port, out owner) ? owner : null; }

            // Maps a source as seen from scope to the external feed, a block's output port, or the
            // original port, and raises external when the feed is needed.
            string Endpoint(string port, string scope, ref bool external)
            {
                string owner = Scope(scope, OwnerOf(port));
                if (owner == null) { external = true; return ExternalFeed + ":out:0"; }
                return owner.StartsWith("grp:", StringComparison.Ordinal) ? owner + ":out:0" : port;
            }

            // A "grp:" occupant recurses with its inner offsets added to the base point; a plain
            // id becomes a copy of its original node at the absolute point.
            void PlaceOcc(string occ, double x, double y) { if (occ.StartsWith("grp:", StringComparison.Ordinal)) foreach (var p in inner[occ.Substring(4)]) PlaceOcc(p.Key, x + p.Value.X, y + p.Value.Y); else { var node = originalNodes[occ].Copy(); node.X = x; node.Y = y; output[occ] = node; } }

            (double W, double H) Size(string occ) { return occ.StartsWith("grp:", StringComparison.Ordinal) ? sizes[occ.Substring(4)] : (originalNodes[occ].W, originalNodes[occ].H); }

            // A root's rectangle is the union of its placed members' boxes; the push loop skips a
            // root whose result has no value.
            CanvasRect? RectOf(string r)
            {
                return CanvasRect.Union(subtree[r].Where(output.ContainsKey).Select(m => (CanvasRect?)output[m].Box), 0);
            }
        }
    }
}
