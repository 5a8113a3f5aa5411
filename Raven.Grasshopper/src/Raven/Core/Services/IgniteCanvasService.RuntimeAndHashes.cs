/*
 * Turns a live Grasshopper canvas into dictionaries ready for export and fingerprints the result.
 * For each node or parameter it records wire connections, runtime messages, compute time,
 * data-tree summaries and one-line preview text, and it serializes each object's archive into JSON
 * state. BuildMessages feeds both node and parameter runtime blocks. BuildTreeSignature is shared
 * by the data summary and the preview text. Two hashes are then taken over the finished canvas
 * dictionary: one over the graph with volatile and identity keys removed, and one over a
 * projection that keeps only identity, archived state and script hashes.
 */
using CybeBex;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Core.Archive;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Raven.Core.Services
{
    public partial class IgniteCanvasService
    {
        /// <summary>
        /// For an input parameter the peers are its Sources, which are the upstream parameters
        /// wired into it. For an output they are its Recipients. In compact mode each entry holds
        /// only NodeID and ParamName, plus ParamGuid when the name is ambiguous. In full mode
        /// ParamGuid and NodeGuid are always added.
        /// </summary>
        private List<Dictionary<string, object>> BuildConnections(IGH_Param param, bool isInput, bool compact)
        {
            var result = new List<Dictionary<string, object>>();
            var peers = isInput ? param.Sources.OfType<IGH_Param>() : param.Recipients.OfType<IGH_Param>();
            foreach (var peer in peers)
            {
                // GetTopLevel resolves a component's parameter to the owning component, while a
                // floating parameter is its own top-level object. Peers with no resolvable
                // document object are skipped and produce no entry.
                var peerOwner = peer.Attributes?.GetTopLevel?.DocObject;
                if (peerOwner == null)
                {
                    continue;
                }

                // isInput is passed as peerIsSource: when this parameter is an input, its peer is
                // an output of the peer's owner, so the name is checked against that side.
                var paramName = ConnectionParamToken(peer, peerOwner, isInput, out var needsGuid);
                var connection = new Dictionary<string, object>
                {
                    ["NodeID"] = _store.GetOrAssignId(peerOwner.InstanceGuid),
                    ["ParamName"] = paramName,
                };
                if (!compact || needsGuid)
                {
                    connection["ParamGuid"] = peer.InstanceGuid.ToString();
                }
                if (!compact)
                {
                    connection["NodeGuid"] = peerOwner.InstanceGuid.ToString();
                }
                result.Add(connection);
            }
            return result;
        }

        /// <summary>
        /// Picks a name that singles the peer out among its owner's parameters on one side.
        /// Non-component owners return the parameter's Name and never ask for a GUID. Name is tried
        /// before NickName, and blank or case-insensitively repeated candidates are skipped. A
        /// candidate wins only if exactly one parameter on that side matches it by Name or
        /// NickName. Example: outputs Result/R and Range/R give two matches for NickName R, but
        /// Name Result matches once, so Result is returned.
        /// </summary>
        private string ConnectionParamToken(IGH_Param peer, IGH_DocumentObject owner, bool peerIsSource, out bool needsGuid)
        {
            needsGuid = false;
            if (!(owner is IGH_Component component))
            {
                return SafeString(peer.Name);
            }

            var peerParams = peerIsSource ? component.Params.Output : component.Params.Input;
            foreach (var candidate in new[] { peer.Name, peer.NickName }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (peerParams.Count(param => string.Equals(param.Name, candidate, StringComparison.OrdinalIgnoreCase) || string.Equals(param.NickName, candidate, StringComparison.OrdinalIgnoreCase)) == 1)
                {
                    return candidate;
                }
            }

            // No candidate was unique, so the caller must add ParamGuid. NickName is used only
            // when SafeString yields null for Name.
            needsGuid = true;
            return SafeString(peer.Name) ?? SafeString(peer.NickName);
        }

        /// <summary>
        /// Selected and Disabled are always written, so compute time and messages are added on top
        /// of them.
        /// </summary>
        private Dictionary<string, object> BuildNodeRuntime(IGH_DocumentObject obj)
        {
            var runtime = new Dictionary<string, object>
            {
                ["Selected"] = IsObjectSelected(obj),
                ["Disabled"] = IsObjectDisabled(obj),
            };

            if (obj is IGH_ActiveObject activeObject)
            {
                try
                {
                    // A zero processor time is omitted, for example on an object that has not
                    // solved. A time such as 1.23456 ms is stored as 1.235. Any exception while
                    // reading it is swallowed, so the runtime block is still built.
                    var computeMs = activeObject.ProcessorTime.TotalMilliseconds;
                    if (computeMs > 0)
                    {
                        runtime["ComputeTimeMs"] = Math.Round(computeMs, 3);
                    }
                }
                catch
                {
                }
            }

            var messages = BuildMessages(obj);
            if (messages.Count > 0)
            {
                runtime["Messages"] = messages;
                // Errors and Warnings flatten Messages into plain text lists. They match the
                // lower-case Level values that BuildMessages writes, compared case-insensitively.
                runtime["Errors"] = messages
                    .Where(m => string.Equals(m["Level"] as string, "error", StringComparison.OrdinalIgnoreCase))
                    .Select(m => m["Text"] as string)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
                runtime["Warnings"] = messages
                    .Where(m => string.Equals(m["Level"] as string, "warning", StringComparison.OrdinalIgnoreCase))
                    .Select(m => m["Text"] as string)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
            }

            return runtime.Count > 0 ? runtime : null;
        }

        /// <summary>
        /// Uses the same message split as node runtime, then adds data details. Content is written
        /// whenever volatile data exists, even if it only reads Empty. The full DataTree is added
        /// only outside compact mode. Returns null when there are no messages and no volatile data.
        /// </summary>
        private Dictionary<string, object> BuildParamRuntime(IGH_Param param, bool compact)
        {
            var runtime = new Dictionary<string, object>();
            var messages = BuildMessages(param);
            if (messages.Count > 0)
            {
                runtime["Messages"] = messages;
                runtime["Errors"] = messages
                    .Where(m => string.Equals(m["Level"] as string, "error", StringComparison.OrdinalIgnoreCase))
                    .Select(m => m["Text"] as string)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
                runtime["Warnings"] = messages
                    .Where(m => string.Equals(m["Level"] as string, "warning", StringComparison.OrdinalIgnoreCase))
                    .Select(m => m["Text"] as string)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
            }

            // The type pattern also rejects a null VolatileData, so summary and preview are
            // skipped in that case.
            if (param.VolatileData is IGH_Structure vol)
            {
                var summary = BuildDataSummary(vol);
                if (summary != null)
                {
                    runtime["DataSummary"] = summary;
                }
                runtime["Content"] = BuildPreviewContent(param);
                if (!compact)
                {
                    var tree = BuildDataTree(vol);
                    if (tree != null)
                    {
                        runtime["DataTree"] = tree;
                    }
                }
            }

            return runtime.Count > 0 ? runtime : null;
        }

        /// <summary>
        /// Collects at most five distinct type names, case-insensitive, in first-seen order. It
        /// appends null when null items were counted, so Types can hold six entries. Branches,
        /// Items and EmptyBranches come straight from the structure's counts.
        /// </summary>
        private Dictionary<string, object> BuildDataSummary(IGH_Structure vol)
        {
            var types = new List<string>();
            int nullCount = 0;
            var seenTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in vol.AllData(true))
            {
                if (item == null) { nullCount++; continue; }
                var typeName = SafeString(item.TypeName) ?? "Unknown";
                if (types.Count < 5 && seenTypes.Add(typeName)) types.Add(typeName);
            }
            if (nullCount > 0) types.Add("null");

            var summary = new Dictionary<string, object>
            {
                ["Branches"] = vol.PathCount,
                ["Items"] = vol.DataCount,
                ["Types"] = types,
                ["NullCount"] = nullCount,
                ["EmptyBranches"] = Enumerable.Range(0, vol.PathCount).Count(i => vol.get_Branch(i).Count == 0),
            };

            // Depth is the largest number of indices in any path. For example, paths {0;1} and
            // {0;1;2} give 3.
            int depth = 0;
            foreach (var path in vol.Paths)
                depth = Math.Max(depth, path.Length);
            summary["Depth"] = depth;
            summary["PathPreview"] = BuildTreeSignature(vol);

            return summary;
        }

        /// <summary>
        /// Returns null for empty data. A tree with more than MaxDataTreeBranches paths or more
        /// than 128 items collapses into a single pseudo-branch named Summary, for example with the
        /// preview "40 branches, 500 items.". Otherwise it emits one entry per path, in the
        /// structure's path order.
        /// </summary>
        private List<Dictionary<string, object>> BuildDataTree(IGH_Structure vol)
        {
            if (vol == null || vol.DataCount == 0) return null;

            var tree = new List<Dictionary<string, object>>();
            if (vol.PathCount > MaxDataTreeBranches || vol.DataCount > 128)
            {
                tree.Add(new Dictionary<string, object>
                {
                    ["Path"] = "Summary",
                    ["Items"] = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            ["Type"] = "Summary",
                            ["Preview"] = $"{vol.PathCount} branches, {vol.DataCount} items.",
                        },
                    },
                });
                return tree;
            }

            foreach (var path in vol.Paths)
            {
                var items = new List<Dictionary<string, object>>();
                var branch = vol.get_Branch(path);
                if (branch != null)
                {
                    // OfType keeps only non-null IGH_Goo elements. The per-branch cap
                    // MaxDataTreeItemsPerBranch is applied after that filter.
                    foreach (var item in branch.OfType<IGH_Goo>().Take(MaxDataTreeItemsPerBranch))
                    {
                        items.Add(new Dictionary<string, object>
                        {
                            ["Type"] = item != null ? item.TypeName : "null",
                            ["Preview"] = item != null ? SafeString(item.ToString()) : "null",
                        });
                    }
                }

                tree.Add(new Dictionary<string, object>
                {
                    ["Path"] = path.ToString(),
                    ["Items"] = items,
                });
            }

            return tree;
        }

        /// <summary>
        /// Builds a single line of text. Missing or empty data gives Empty. All-null data gives a
        /// count such as 3 null. A lone integer or number shows its bare value. Any other data
        /// shows the count, a type abbreviation and distinct previews. The tree signature is
        /// appended after a pipe when it is not empty. Example: four Number items 1, 1, 2, 3 on
        /// path {0} give "4 num: 1, 2, 3" with no suffix.
        /// </summary>
        private string BuildPreviewContent(IGH_Param param)
        {
            var vol = param.VolatileData;
            if (vol == null || vol.DataCount == 0) return "Empty";

            var allItems = vol.AllData(true).ToList();
            if (allItems.Count == 0) return "Empty";

            int nullCount = allItems.Count(x => x == null);
            var items = allItems.Where(x => x != null).ToList();

            var signature = BuildTreeSignature(vol);
            if (items.Count == 0)
            {
                return string.IsNullOrWhiteSpace(signature)
                    ? string.Format(CultureInfo.InvariantCulture, "{0} null", nullCount)
                    : string.Format(CultureInfo.InvariantCulture, "{0} null | {1}", nullCount, signature);
            }

            // Applies only to one non-null item with no nulls. GH_Number uses G10, so
            // 3.14159265358979 becomes 3.141592654. A non-numeric lone item falls through to the
            // general case.
            if (items.Count == 1 && nullCount == 0)
            {
                var numeric = TryGetNumericDisplayValue(items[0]);
                if (!string.IsNullOrWhiteSpace(numeric))
                {
                    return string.IsNullOrWhiteSpace(signature)
                        ? numeric
                        : string.Format(CultureInfo.InvariantCulture, "{0} | {1}", numeric, signature);
                }
            }

            var distinctPreviews = DistinctPreviews(items, out bool truncated);
            // Only the first non-blank type name is abbreviated, so a mixed list reports the first
            // type it meets. If no type name is found, item is used.
            var abbreviation = GetTypeAbbreviation(items.OfType<IGH_Goo>().Select(g => g.TypeName).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? "item");
            string contentSummary = nullCount > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} {1} + {2} null", items.Count, abbreviation, nullCount)
                : string.Format(CultureInfo.InvariantCulture, "{0} {1}", items.Count, abbreviation);
            if (distinctPreviews.Count > 0)
            {
                var previewText = string.Join(", ", distinctPreviews) + (truncated ? ", …" : "");
                // A single item with a preview shows just the preview text, without the count
                // prefix.
                contentSummary = items.Count == 1 && nullCount == 0
                    ? previewText
                    : string.Format(CultureInfo.InvariantCulture, "{0}: {1}", contentSummary, previewText);
            }

            return string.IsNullOrWhiteSpace(signature)
                ? contentSummary
                : string.Format(CultureInfo.InvariantCulture, "{0} | {1}", contentSummary, signature);
        }

        /// <summary>
        /// Scans at most PreviewSampleLimit non-null items and keeps at most PreviewDistinctLimit
        /// texts that are distinct by ordinal comparison. truncated is set when either limit stops
        /// the scan. An item whose ToString throws still counts as examined but adds no text.
        /// Repeated texts use up the sample limit but not the distinct limit.
        /// </summary>
        private List<string> DistinctPreviews(List<IGH_Goo> items, out bool truncated)
        {
            var previews = new List<string>();
            int examined = 0;
            truncated = false;
            foreach (var item in items)
            {
                if (item == null) { continue; }

                if (examined >= PreviewSampleLimit) { truncated = true; break; }
                examined++;

                string text;
                try
                {
                    text = SafeString(item.ToString());
                }
                catch
                {
                    continue;
                }

                if (text != null && !previews.Contains(text, StringComparer.Ordinal))
                {
                    // The distinct limit trips only when a new text arrives after the list is
                    // full. If the rest of the items repeat earlier texts, truncated stays false.
                    if (previews.Count >= PreviewDistinctLimit) { truncated = true; break; }
                    previews.Add(text);
                }
            }
            return previews;
        }

        /// <summary>
        /// Returns empty for no paths or for the single default path {0}, so plain lists get no
        /// suffix. Otherwise the first six paths are joined with commas, such as {0;0},{0;1}, with
        /// no marker when more paths exist.
        /// </summary>
        private string BuildTreeSignature(IGH_Structure vol)
        {
            if (vol == null || vol.PathCount == 0) return string.Empty;
            if (vol.PathCount == 1 && vol.Paths[0].ToString() == "{0}") return string.Empty;
            return string.Join(",", vol.Paths.Take(6).Select(p => p.ToString()));
        }

        /// <summary>
        /// Only GH_Integer and GH_Number get a numeric form. Null tells the caller to use the
        /// general preview instead.
        /// </summary>
        private string TryGetNumericDisplayValue(object item)
        {
            if (item is GH_Integer gInt) return gInt.Value.ToString(CultureInfo.InvariantCulture);
            if (item is GH_Number gNum) return gNum.Value.ToString("G10", CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// Matches the map case-insensitively. Unknown names longer than three characters are cut
        /// to their first three, lower-cased, so Colour becomes col and Arc becomes arc. The map is
        /// rebuilt on every call.
        /// </summary>
        private string GetTypeAbbreviation(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName)) return "itm";
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["point"] = "pt", ["curve"] = "cv", ["surface"] = "sf", ["number"] = "num",
                ["integer"] = "int", ["boolean"] = "bool", ["string"] = "str", ["mesh"] = "ms",
                ["brep"] = "br", ["line"] = "ln", ["vector"] = "vec", ["plane"] = "pl", ["box"] = "bx"
            };
            return map.TryGetValue(typeName, out var val) ? val : (typeName.Length > 3 ? typeName.Substring(0, 3).ToLowerInvariant() : typeName.ToLowerInvariant());
        }

        /// <summary>
        /// Returns errors first and then warnings, dropping blank texts. Other message levels are
        /// not collected. Objects that are not IGH_ActiveObject, and null message lists, yield an
        /// empty list.
        /// </summary>
        private List<Dictionary<string, object>> BuildMessages(IGH_DocumentObject obj)
        {
            var messages = new List<Dictionary<string, object>>();
            var activeObject = obj as IGH_ActiveObject;
            if (activeObject == null)
            {
                return messages;
            }

            var errors = activeObject.RuntimeMessages(GH_RuntimeMessageLevel.Error);
            foreach (var text in errors ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    messages.Add(new Dictionary<string, object>
                    {
                        ["Level"] = "error",
                        ["Text"] = text,
                    });
                }
            }

            var warnings = activeObject.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
            foreach (var text in warnings ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    messages.Add(new Dictionary<string, object>
                    {
                        ["Level"] = "warning",
                        ["Text"] = text,
                    });
                }
            }

            return messages;
        }

        private object BuildNodeState(IGH_DocumentObject current, ArchiveMode mode, bool compact)
            => ExtractStateObject(current, mode, compact);

        /// <summary>
        /// Parameters always use ArchiveMode.Param, which also turns on the parameter flag in
        /// GhArchivePolicy.Filter.
        /// </summary>
        private object BuildParamState(IGH_Param current, bool compact)
            => ExtractStateObject(current, ArchiveMode.Param, compact);

        /// <summary>
        /// Serializes the object to archive XML, reads it into a chunk and filters it. For nodes,
        /// it drops embedded script text when RavenGhScriptFiles can read the script source. The
        /// result is converted to JSON. It never returns null for a failed serialization: it throws
        /// InvalidOperationException naming the object, so a caller building a canvas sees the
        /// failure.
        /// </summary>
        private object ExtractStateObject(IGH_DocumentObject obj, ArchiveMode mode, bool compact)
        {
            var archiveXml = SerializeObjectToArchiveXml(obj);
            if (string.IsNullOrWhiteSpace(archiveXml))
            {
                throw new InvalidOperationException(
                    "Grasshopper could not serialize " + QualifiedNameForObject(obj) + ".");
            }

            try
            {
                var chunk = GhArchivePolicy.Filter(GhArchiveXmlCodec.ReadContainer(archiveXml), mode == ArchiveMode.Param);
                // TryRead is used only as a test, and its outputs are discarded. When it succeeds,
                // every item named Text is removed from every child chunk named Script.
                if (mode == ArchiveMode.Node && RavenGhScriptFiles.TryRead(obj, out var sourceCode, out _))
                {
                    foreach (var scriptChunk in chunk.Chunks.Where(c => c.Name == "Script"))
                    {
                        scriptChunk.Items.RemoveAll(item => item.Name == "Text");
                    }
                }

                // The third argument is the inverse of compact.
                return GhArchiveJson.ToJson(chunk, false, !compact);
            }
            catch (Exception ex)
            {
                // Parsing, filtering or conversion failures are rethrown with the object's
                // qualified name, and the original exception is kept as InnerException.
                throw new InvalidOperationException(
                    "Failed to export State for " + QualifiedNameForObject(obj) + ": " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Never throws: an AppendObject failure or any exception is logged to CybeBexDiagnostics
        /// and returns null. An empty serialization is logged but still returned, which leaves the
        /// error to ExtractStateObject.
        /// </summary>
        private string SerializeObjectToArchiveXml(IGH_DocumentObject obj)
        {
            try
            {
                var archive = new GH_Archive();
                if (!archive.AppendObject(obj, "Object"))
                {
                    CybeBexDiagnostics.WriteLine(
                        $"grasshopper_archive_failed: AppendObject returned false type={obj.GetType().FullName} instanceGuid={obj.InstanceGuid}");
                    return null;
                }

                var serialized = archive.Serialize_Xml();
                if (string.IsNullOrWhiteSpace(serialized))
                {
                    CybeBexDiagnostics.WriteLine(
                        $"grasshopper_archive_failed: Serialize_Xml returned empty type={obj.GetType().FullName} instanceGuid={obj.InstanceGuid}");
                }
                return serialized;
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.WriteLine(
                    $"grasshopper_archive_failed: type={obj.GetType().FullName} instanceGuid={obj.InstanceGuid} exception={ex}");
                return null;
            }
        }

        /// <summary>
        /// Hashes the canonical JSON of the stripped canvas. Moving nodes, re-running a solution,
        /// changing selection or regenerating GUIDs leaves this value unchanged, while wiring,
        /// names of parameters and state change it.
        /// </summary>
        private string ComputeGraphHash(Dictionary<string, object> canvas)
        {
            var stripped = StripRuntimeAndHashes(canvas);
            var json = CanonicalJson(stripped);
            return Sha256Hex(json);
        }

        /// <summary>
        /// Hashes only document identity, node identity, archived state, script hashes and
        /// parameter projections, so wiring and layout changes do not affect it.
        /// </summary>
        private string ComputeArchiveHash(Dictionary<string, object> canvas)
        {
            var stateProjection = BuildArchiveProjection(canvas);
            var json = CanonicalJson(stateProjection);
            return Sha256Hex(json);
        }

        /// <summary>
        /// Makes a recursive copy with volatile and identity keys removed at every depth. State is
        /// copied as is and not recursed into, so keys such as Guid inside archived state survive.
        /// The match on State is case-sensitive. Nickname is kept only on dictionaries whose Kind
        /// is input or output. Connections are dropped from output kinds, so each wire is counted
        /// once, from its input side. Lists become List&lt;object&gt;, and other values pass
        /// through unchanged.
        /// </summary>
        private object StripRuntimeAndHashes(object value)
        {
            if (value is Dictionary<string, object> dict)
            {
                // The new dictionaries use ordinal key comparison whatever comparer the source
                // used.
                var result = new Dictionary<string, object>(StringComparer.Ordinal);
                var isOutputKind = dict.TryGetValue("Kind", out var kindVal) && string.Equals(kindVal as string, "output", StringComparison.OrdinalIgnoreCase);
                var isInputOrOutput = dict.TryGetValue("Kind", out kindVal) && (string.Equals(kindVal as string, "input", StringComparison.OrdinalIgnoreCase) || string.Equals(kindVal as string, "output", StringComparison.OrdinalIgnoreCase));
                foreach (var kvp in dict)
                {
                    if (string.Equals(kvp.Key, "State", StringComparison.Ordinal))
                    {
                        result[kvp.Key] = kvp.Value;
                        continue;
                    }
                    if (string.Equals(kvp.Key, "Runtime", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "ArchiveHash", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "GraphHash", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "Guid", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "NodeGuid", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "ParamGuid", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "Plugin", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "MemberCount", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "Groups", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "Description", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "CanvasLocation", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "Tag", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key, "BoundaryDoor", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!isInputOrOutput && string.Equals(kvp.Key, "Nickname", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (isOutputKind && string.Equals(kvp.Key, "Connections", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    result[kvp.Key] = StripRuntimeAndHashes(kvp.Value);
                }
                return result;
            }
            // Strings are excluded because they enumerate as characters and would otherwise become
            // lists of chars.
            if (value is System.Collections.IEnumerable list && !(value is string))
            {
                var result = new List<object>();
                foreach (var item in list)
                {
                    result.Add(StripRuntimeAndHashes(item));
                }
                return result;
            }
            return value;
        }

        /// <summary>
        /// Requires DocumentGuid and Nodes keys on the canvas and on every nested Subgraph
        /// dictionary, because the indexer throws when either is missing. Node entries that are not
        /// string-keyed dictionaries are ignored. Guid, QualifiedName and State are always present,
        /// possibly as null, so the shape stays stable.
        /// </summary>
        private Dictionary<string, object> BuildArchiveProjection(Dictionary<string, object> canvas)
        {
            var projection = new Dictionary<string, object>
            {
                ["DocumentGuid"] = canvas["DocumentGuid"],
                ["Nodes"] = new List<object>(),
            };

            if (canvas["Nodes"] is IEnumerable nodes)
            {
                var projectedNodes = (List<object>)projection["Nodes"];
                foreach (var node in nodes.OfType<Dictionary<string, object>>())
                {
                    var projectedNode = new Dictionary<string, object>
                    {
                        ["Guid"] = node.ContainsKey("Guid") ? node["Guid"] : null,
                        ["QualifiedName"] = node.ContainsKey("QualifiedName") ? node["QualifiedName"] : null,
                        ["State"] = node.ContainsKey("State") ? node["State"] : null,
                    };
                    // ScriptHash is added only when the node has one, so nodes without scripts do
                    // not get a null key.
                    if (node.ContainsKey("ScriptHash")) projectedNode["ScriptHash"] = node["ScriptHash"];
                    if (node.ContainsKey("Inputs"))
                    {
                        projectedNode["Inputs"] = BuildArchiveParamProjection(node["Inputs"]);
                    }
                    if (node.ContainsKey("Outputs"))
                    {
                        projectedNode["Outputs"] = BuildArchiveParamProjection(node["Outputs"]);
                    }
                    if (node.ContainsKey("Subgraph"))
                    {
                        // A Subgraph value that is not a dictionary is left out of the projection
                        // entirely.
                        if (node["Subgraph"] is Dictionary<string, object> subgraph)
                        {
                            projectedNode["Subgraph"] = BuildArchiveProjection(subgraph);
                        }
                    }
                    projectedNodes.Add(projectedNode);
                }
            }

            return projection;
        }
    }
}
