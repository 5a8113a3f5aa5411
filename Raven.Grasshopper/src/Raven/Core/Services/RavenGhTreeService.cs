/*
 * Answers data-tree queries about one Grasshopper parameter, or scans a whole document for null
 * and empty parameters, and returns each answer as a dictionary payload. Run resolves the document
 * and refuses to read stale outputs. It then either hands off to DocumentNulls, or maps a node ID
 * through the object store to an object and picks a parameter through ParamsOf and MatchParam.
 * ParamView chooses one mode from the arguments in a fixed priority: nulls, find, a single path's
 * items, or the paged branch list. Every read goes through the parameter's VolatileData, and the
 * summary, null and search passes each cap how much of that tree they walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using CybeBex;

namespace Raven.Core.Services;

/// Data-tree interrogation at a specific node: the per-path view a
/// parameter's data tree offers, reported as structured results.
///
/// modes
///   summary (default)   totals, sampled nulls, distinct sampled types
///   branches            the path list, paged
///   items               actual data at one path, paged          (--path 0 --range 0..20)
///   find                items whose text contains a query
///   nulls               every null anywhere in the doc, with where and whether propagated
internal static class RavenGhTreeService
{
    /// <summary>
    /// Default window width when the range argument is absent or unparseable; MaxPage caps both any
    /// requested window and the number of null hits returned.
    /// </summary>
    private const int Page = 50;
    private const int MaxPage = 200;
    /// <summary>
    /// ParamSummary walks every item only when a tree has at most 2048 items and at most 32
    /// branches; otherwise it samples the first 32 branches and the first 8 items of each.
    /// </summary>
    private const int SummaryBranchSample = 32;
    private const int SummaryItemSample = 8;
    private const int SummaryExactItemLimit = 2048;
    /// <summary>
    /// In the branch list, a branch of up to 512 items gets an exact null count, while a larger one
    /// has only its first SummaryItemSample items checked.
    /// </summary>
    private const int BranchExactNullLimit = 512;
    /// <summary>
    /// Upper bound on items visited by the nulls and find scans, so a huge tree ends in a truncated
    /// result instead of a full walk.
    /// </summary>
    private const int MaxSearchScan = 100000;
    /// <summary>
    /// At most 50 non-null items are rendered to text for previews, and at most 3 distinct texts
    /// among them are kept.
    /// </summary>
    private const int SummaryPreviewSample = 50;
    private const int SummaryPreviewDistinct = 3;

    /// <summary>
    /// Checks run in a fixed order: document resolution, solve freshness, the document-wide nulls
    /// mode (which needs no node), then node ID, object and parameter; each failure returns early
    /// with status 1.
    /// </summary>
    internal static RavenNativeResult Run(RhinoDoc owner, JsonElement args)
    {
        var doc = RavenGhNativeDocument.Resolve(owner, args, out var error);
        if (doc is null) return error!;
        // Every mode, including the document-wide nulls scan, is refused until the solve state is
        // current, so volatile data is only read after a completed solve.
        if (!RavenGhSolveState.IsCurrent(doc))
            return RavenNativeResult.Failure(
                "Outputs are stale or pending. Run ravengh solve before inspecting data trees.",
                status: 1,
                payload: new { ok = false, error = "tree", stale = true, pending = "pending" });

        // Only the value "nulls" is read from the mode argument, case-insensitively; ParamView
        // picks its own modes from the nulls, find and path arguments instead.
        if (string.Equals(RavenGhNativeDocument.Text(args, "mode", ""), "nulls",
                StringComparison.OrdinalIgnoreCase))
            return DocumentNulls(owner, doc);

        var nodeId = RavenGhNativeDocument.Int(args, "node");
        if (nodeId is null)
            return RavenNativeResult.Failure("node ID is required, e.g. ravengh tree 12 or ravengh tree 12.Radius", status: 1);

        // Numeric IDs map to instance GUIDs through the store; an ID with no mapping and a mapped
        // GUID with no live object are reported as separate errors.
        var store = RavenObjectStore.For(doc);
        var id = store.GetGuid(nodeId.Value);
        if (id is null)
        {
            var message = $"No object with ID {nodeId} in this document. IDs come from canvas.json; re-run `ravengh export` if it is out of date.";
            return RavenNativeResult.Failure(message, status: 1,
                payload: new Dictionary<string, object?> { ["ok"] = false, ["error"] = message, ["document"] = RavenGhNativeDocument.PublicDocument(owner, doc) });
        }

        // FirstOrDefault walks the document's object list, so this lookup is linear in the number
        // of objects.
        var obj = doc.Objects.FirstOrDefault(candidate => candidate.InstanceGuid == id.Value);
        if (obj is null)
        {
            var message = $"Object {nodeId} is mapped but not present in the document (stale ID map).";
            return RavenNativeResult.Failure(message, status: 1,
                payload: new Dictionary<string, object?> { ["ok"] = false, ["error"] = message, ["document"] = RavenGhNativeDocument.PublicDocument(owner, doc) });
        }

        var parameters = ParamsOf(obj);
        var paramArg = RavenGhNativeDocument.Text(args, "param", "");
        // Without a param selector the reply lists every input and output with its ParamSummary,
        // so a caller can see what to ask for next.
        if (paramArg.Length == 0)
        {
            return RavenNativeResult.FromPayload(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["action"] = "tree",
                ["document"] = RavenGhNativeDocument.PublicDocument(owner, doc),
                ["node"] = new Dictionary<string, object?> { ["ID"] = nodeId.Value, ["Name"] = obj.Name ?? "", ["Nickname"] = obj.NickName ?? "" },
                ["params"] = parameters.Select(ParamSummary).ToList(),
            }, true, 0, null);
        }

        // `--param 0` is an Output; `--param In0` an Input; a name works for either.
        var parameter = MatchParam(parameters, paramArg);
        if (parameter is null)
        {
            // On a miss the failure lists each candidate's kind, index and names, without
            // summaries, so the caller can retry with a valid selector.
            var available = parameters.Select(p => new Dictionary<string, object?>
            {
                ["Kind"] = p.Kind,
                ["Index"] = p.Index,
                ["Name"] = p.Param.Name ?? "",
                ["Nickname"] = p.Param.NickName ?? "",
            }).ToList();
            var message = $"Param '{paramArg}' not found on node {nodeId}.";
            return RavenNativeResult.Failure(message, status: 1,
                payload: new Dictionary<string, object?> { ["ok"] = false, ["error"] = message, ["params"] = available });
        }

        return ParamView(owner, doc, obj, nodeId.Value, parameter.Value, args);
    }

    /// <summary>
    /// Kind is "input" or "output" and Index is the position within that list, which is what
    /// MatchParam's numeric selectors address.
    /// </summary>
    private readonly record struct ParamRef(string Kind, int Index, IGH_Param Param);

    /// <summary>
    /// Component inputs come first, then outputs; a standalone parameter appears as output 0; any
    /// other document object yields an empty list, which makes every selector miss.
    /// </summary>
    private static List<ParamRef> ParamsOf(IGH_DocumentObject obj)
    {
        var result = new List<ParamRef>();
        if (obj is IGH_Component comp)
        {
            for (var i = 0; i < comp.Params.Input.Count; i++)
                result.Add(new ParamRef("input", i, comp.Params.Input[i]));
            for (var i = 0; i < comp.Params.Output.Count; i++)
                result.Add(new ParamRef("output", i, comp.Params.Output[i]));
        }
        else if (obj is IGH_Param param) // standalone param (panel/slider): one volatile value
            result.Add(new ParamRef("output", 0, param));
        return result;
    }

    private static ParamRef? MatchParam(List<ParamRef> parameters, string selector)
    {
        // Index selectors: "0" or "out0" pick output 0 and "In2" picks input 2; a bare number
        // always means an output, and an index beyond the list returns null without trying names.
        var indexed = Regex.Match(selector.Trim(), @"^(in|out)?(\d+)$", RegexOptions.IgnoreCase);
        if (indexed.Success)
        {
            var kind = indexed.Groups[1].Value.Equals("in", StringComparison.OrdinalIgnoreCase) ? "input" : "output";
            var index = int.Parse(indexed.Groups[2].Value);
            foreach (var p in parameters)
                if (p.Kind == kind && p.Index == index) return p;
            return null;
        }

        // Name or nickname match, case-insensitive; when an input and an output share a name the
        // output wins, because OrderBy is stable and sorts outputs first. The cast to nullable
        // lets FirstOrDefault return null rather than a default struct.
        return parameters
            .Where(p => string.Equals(p.Param.Name, selector, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(p.Param.NickName, selector, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Kind == "output" ? 0 : 1) // outputs are what trees live on
            .Cast<ParamRef?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// Anything that is not IGH_Goo, including a null slot, is reported with IsNull true and no
    /// type or preview; non-null entries omit the IsNull key entirely.
    /// </summary>
    private static Dictionary<string, object?> Item(IGH_Goo? goo, int index)
    {
        if (goo is null)
            return new Dictionary<string, object?> { ["Index"] = index, ["Type"] = null, ["Preview"] = null, ["IsNull"] = true };
        return new Dictionary<string, object?> { ["Index"] = index, ["Type"] = goo.TypeName, ["Preview"] = SafeText(goo) };
    }

    /// User geometry's ToString can throw; one bad item must not sink the listing.
    private static string SafeText(object value)
    {
        try { return value.ToString() ?? ""; }
        catch { return "<unprintable>"; }
    }

    /// Branch/item totals are exact via Count; contents are sampled because
    /// parameters can hold thousands of branches.
    private static Dictionary<string, object?> ParamSummary(ParamRef reference)
    {
        // Identity fields are filled before the try, so a parameter whose volatile data throws
        // still appears, with only an Error entry added.
        var entry = new Dictionary<string, object?>
        {
            ["Kind"] = reference.Kind,
            ["Index"] = reference.Index,
            ["Name"] = reference.Param.Name ?? "",
            ["Nickname"] = reference.Param.NickName ?? "",
        };
        try
        {
            var structure = reference.Param.VolatileData;
            var branchCount = structure.PathCount;
            var itemCount = structure.DataCount;
            // If the whole tree fits in the interrogation cap, every null count is exact.
            var exact = itemCount <= SummaryExactItemLimit && branchCount <= SummaryBranchSample;
            var sampled = exact ? branchCount : Math.Min(branchCount, SummaryBranchSample);
            var sampledNulls = 0;
            var sampledEmpty = 0;
            var sampledItems = 0;
            var types = new SortedSet<string>(StringComparer.Ordinal);
            var samples = new List<string>();
            var previewCount = 0;
            var previewsTruncated = false;
            for (var p = 0; p < sampled; p++)
            {
                var branch = structure.get_Branch(structure.get_Path(p));
                // A missing branch counts as empty and contributes no items.
                var count = branch?.Count ?? 0;
                if (count == 0) sampledEmpty++;
                var limit = exact ? count : Math.Min(count, SummaryItemSample);
                for (var q = 0; q < limit; q++)
                {
                    sampledItems++;
                    var goo = (branch?[q]) as IGH_Goo;
                    if (goo is null)
                    {
                        sampledNulls++;
                        continue;
                    }
                    types.Add(goo.TypeName);
                    // Once either preview cap trips, later items still count toward nulls and
                    // types but are no longer rendered.
                    if (previewsTruncated) continue;
                    if (previewCount >= SummaryPreviewSample) { previewsTruncated = true; continue; }
                    previewCount++;
                    var text = SafeText(goo);
                    // Empty and repeated texts are skipped without taking a slot, but each still
                    // uses one of the 50 renderings; a fourth distinct text marks previews as
                    // truncated.
                    if (text.Length == 0 || samples.Contains(text, StringComparer.Ordinal)) continue;
                    if (samples.Count >= SummaryPreviewDistinct) { previewsTruncated = true; continue; }
                    samples.Add(text);
                }
            }
            entry["Branches"] = branchCount;
            entry["Items"] = itemCount;
            entry["Nulls"] = exact ? sampledNulls : null;
            entry["EmptyBranches"] = exact ? sampledEmpty : null;
            // The SortedSet uses ordinal order, so the six names reported are the alphabetically
            // first, not the most common.
            entry["Types"] = types.Take(6).ToList();
            entry["Samples"] = samples;
            entry["SamplesTruncated"] = previewsTruncated;
            entry["SummaryTruncated"] = !exact;
            entry["BranchesSampled"] = sampled;
            entry["ItemsSampled"] = sampledItems;
            if (!exact)
            {
                entry["SampledNulls"] = sampledNulls;
                entry["SampledEmptyBranches"] = sampledEmpty;
            }
        }
        catch (Exception ex)
        {
            entry["Error"] = ex.Message;
        }
        return entry;
    }

    /// <summary>
    /// Totals come from PathCount and DataCount up front. Exactly one mode then runs, chosen in the
    /// order nulls flag, find text, path, with the branch list as the fallback.
    /// </summary>
    private static RavenNativeResult ParamView(RhinoDoc owner, GH_Document doc, IGH_DocumentObject obj, int nodeId, ParamRef reference, JsonElement args)
    {
        var volatileData = reference.Param.VolatileData;
        var view = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["action"] = "tree",
            ["document"] = RavenGhNativeDocument.PublicDocument(owner, doc),
            ["node"] = new Dictionary<string, object?> { ["ID"] = nodeId, ["Name"] = obj.Name ?? "" },
            ["param"] = new Dictionary<string, object?>
            {
                ["Kind"] = reference.Kind,
                ["Index"] = reference.Index,
                ["Name"] = reference.Param.Name ?? "",
                ["Nickname"] = reference.Param.NickName ?? "",
            },
            ["totalBranches"] = volatileData.PathCount,
            ["totalItems"] = volatileData.DataCount,
        };

        // Nulls are the actual signal — "preview empty" is not evidence.
        // IGH_Structure.DataCount counts null items (they are data, just
        // null), which is exactly how a graft/null failure shows up, so
        // this hunts for them instead.
        if (RavenGhNativeDocument.Bool(args, "nulls"))
        {
            var hits = new List<Dictionary<string, object?>>();
            var scanned = 0;
            var truncated = false;
            // The outer condition stops the branch loop once the inner loop sets truncated, so the
            // scan ends at 200 hits or 100000 visited items, whichever comes first.
            for (var b = 0; b < volatileData.PathCount && !truncated; b++)
            {
                var path = volatileData.get_Path(b);
                var branch = volatileData.get_Branch(path);
                for (var i = 0; i < (branch?.Count ?? 0); i++)
                {
                    scanned++;
                    if (branch![i] is null)
                        hits.Add(new Dictionary<string, object?> { ["Path"] = path.ToString(), ["Index"] = i });
                    if (hits.Count >= MaxPage || scanned >= MaxSearchScan) { truncated = true; break; }
                }
            }
            view["mode"] = "nulls";
            // When truncated, nullCount is the number of hits collected before stopping, and
            // nullCountExact is false.
            view["nullCount"] = hits.Count;
            view["nullCountExact"] = !truncated;
            view["nullLocations"] = hits.Take(MaxPage).ToList();
            view["scannedItems"] = scanned;
            view["truncated"] = truncated;
            return RavenNativeResult.FromPayload(view, true, 0, null);
        }

        var find = RavenGhNativeDocument.Text(args, "find", "");
        if (find.Length > 0)
        {
            var hits = new List<Dictionary<string, object?>>();
            var scanned = 0;
            var truncated = false;
            for (var b = 0; b < volatileData.PathCount && !truncated; b++)
            {
                var path = volatileData.get_Path(b);
                var branch = volatileData.get_Branch(path);
                for (var i = 0; i < (branch?.Count ?? 0); i++)
                {
                    scanned++;

                    // See nulls' comment — DataCount includes them.
                    var entry = Item(branch![i] as IGH_Goo, i);
                    // Matching is a case-insensitive substring test on the SafeText preview, so
                    // null or non-goo slots, whose preview is null, never match a non-empty query.
                    if ((entry["Preview"]?.ToString() ?? "").IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        entry["Path"] = path.ToString();
                        hits.Add(entry);
                    }
                    // Find stops at 100 matches rather than MaxPage, under the same 100000-item
                    // scan limit.
                    if (hits.Count >= 100 || scanned >= MaxSearchScan) { truncated = true; break; }
                }
            }
            view["mode"] = "find";
            view["query"] = find;
            view["matches"] = hits.Take(100).ToList();
            view["scannedItems"] = scanned;
            view["truncated"] = truncated;
            return RavenNativeResult.FromPayload(view, true, 0, null);
        }

        var pathArg = RavenGhNativeDocument.Text(args, "path", "");
        var windowArg = RavenGhNativeDocument.Text(args, "range", "");
        // The same window applies to items in path mode and to branches in the branch-list mode.
        var (start, end) = Range(windowArg);

        if (pathArg.Length > 0)
        {
            // A specific branch's items — the expander's per-path list.
            var requested = ParsePath(pathArg);
            GH_Path? matched = null;
            IList? branch = null;
            for (var b = 0; b < volatileData.PathCount; b++)
            {
                var path = volatileData.get_Path(b);
                if (requested != null && path.ToString() == requested.ToString())
                {
                    matched = path;
                    branch = volatileData.get_Branch(path);
                    break;
                }
            }
            if (matched is null)
            {
                var message = $"Branch '{pathArg}' not found.";
                // The failure lists at most the first 50 paths, in tree order.
                return RavenNativeResult.Failure(message, status: 1,
                    payload: new Dictionary<string, object?> { ["ok"] = false, ["error"] = message, ["availablePaths"] = Enumerable.Range(0, Math.Min(volatileData.PathCount, 50)).Select(i => volatileData.get_Path(i).ToString()).ToList() });
            }
            var branchCount = branch?.Count ?? 0;
            // Windows past the branch end are clipped: with 30 items and range 20..70, items 20 to
            // 29 come back and range.end reports 30; a start beyond the branch yields an empty
            // list.
            var windowEnd = Math.Min(end, branchCount);
            var items = new List<Dictionary<string, object?>>();
            for (var i = start; i < windowEnd; i++)
                items.Add(Item(branch![i] as IGH_Goo, i));
            view["mode"] = "items";
            view["path"] = matched.ToString();
            view["branchItemCount"] = branchCount;
            view["branchItemCountKnown"] = true;
            view["range"] = new Dictionary<string, object?> { ["start"] = start, ["end"] = start + items.Count };
            view["pageLimit"] = MaxPage;
            // hasMore compares the requested end rather than the clipped one, so it is true only
            // when the branch extends past the window.
            view["hasMore"] = end < branchCount;
            view["items"] = items;
            return RavenNativeResult.FromPayload(view, true, 0, null);
        }

        var capped = new List<Dictionary<string, object?>>();
        // The default mode pages over branches: with no range the first 50 are listed, each with
        // its item count, a null count and a preview of item 0.
        for (var b = start; b < Math.Min(end, volatileData.PathCount); b++)
        {
            var path = volatileData.get_Path(b);
            var branch = volatileData.get_Branch(path);
            var branchCount = branch?.Count ?? 0;
            // Example: a 600-item branch exceeds 512, so only its first 8 items are checked; Nulls
            // is null, while SampledNulls and SampledItems carry the partial figures.
            var branchExact = branchCount <= BranchExactNullLimit;
            var branchLimit = branchExact ? branchCount : Math.Min(branchCount, SummaryItemSample);
            var sampledNulls = Enumerable.Range(0, branchLimit).Count(i => branch![i] is null);
            capped.Add(new Dictionary<string, object?>
            {
                ["Items"] = branchCount,
                ["ItemsKnown"] = true,
                ["Nulls"] = branchExact ? sampledNulls : null,
                ["NullsExact"] = branchExact,
                ["SampledNulls"] = branchExact ? null : sampledNulls,
                ["SampledItems"] = branchExact ? null : branchLimit,
                ["First"] = branchCount > 0 ? Item(branch![0] as IGH_Goo, 0) : null,
                ["Path"] = path.ToString(),
            });
        }
        view["mode"] = "branches";
        view["range"] = new Dictionary<string, object?> { ["start"] = start, ["end"] = Math.Min(end, volatileData.PathCount) };
        view["hasMore"] = end < volatileData.PathCount;
        view["branches"] = capped;
        return RavenNativeResult.FromPayload(view, true, 0, null);
    }

    /// <summary>
    /// Parses "a..b" with optional spaces. An end below start collapses to an empty window, and the
    /// width is capped at MaxPage: "5..3" gives (5,5), "10..500" gives (10,210), and any other text
    /// gives (0,50).
    /// </summary>
    private static (int start, int end) Range(string value)
    {
        var match = Regex.Match(value, @"^\s*(\d+)\s*\.\.\s*(\d+)\s*$");
        if (!match.Success) return (0, Page);
        var start = int.Parse(match.Groups[1].Value);
        var end = int.Parse(match.Groups[2].Value);
        return (start, Math.Min(Math.Max(start, end), start + MaxPage));
    }

    /// "{0;1;3}" → GH_Path. Accepts the curly form tree paths print as.
    private static GH_Path? ParsePath(string value)
    {
        // Every signed integer in the text becomes one path index, in order, so braces and
        // separators are ignored: "{0;1;3}" gives 0, 1, 3.
        var numbers = Regex.Matches(value, @"-?\d+")
            .Cast<Match>()
            .Select(match => int.Parse(match.Value))
            .ToArray();
        return numbers.Length == 0 ? null : new GH_Path(numbers);
    }

    /// One param's null/empty verdict. DataCount counts null items as data
    /// (see ParamSummary), so "has nulls" and "is empty" are different
    /// facts and both need asking.
    private static (bool hasNulls, bool isEmpty) ParamIssue(IGH_Param parameter)
    {
        // Returns at the first null found, so the cost runs only up to that item; an empty tree
        // short-circuits as (false, true), and a parameter that throws reports neither issue.
        try
        {
            var structure = parameter.VolatileData;
            if (structure.DataCount == 0) return (false, true);
            for (var p = 0; p < structure.PathCount; p++)
            {
                var branch = structure.get_Branch(structure.get_Path(p));
                for (var i = 0; i < (branch?.Count ?? 0); i++)
                    if (branch![i] is null) return (true, false);
            }
        }
        catch
        {
            // Some params throw when asked for volatile data they never computed.
        }
        return (false, false);
    }

    /// <summary>
    /// Visits every parameter of every document object and keeps those with a null item or with an
    /// empty tree that is wired. Each one kept is tagged as source or propagated by checking its
    /// direct upstream parameters.
    /// </summary>
    private static RavenNativeResult DocumentNulls(RhinoDoc owner, GH_Document doc)
    {
        var store = RavenObjectStore.For(doc);
        var found = new List<Dictionary<string, object?>>();

        // null is *data* here (DataCount counts it). So the question is
        // whether any item is null, not whether there are items.
        foreach (var obj in doc.Objects)
        {
            foreach (var reference in ParamsOf(obj))
            {
                var (hasNulls, empty) = ParamIssue(reference.Param);
                var isInput = reference.Kind == "input";
                // An empty tree matters only when wired: an input counts if something feeds it,
                // and an output, including a standalone parameter, counts if something reads it;
                // nulls always count.
                bool interesting = isInput ? (hasNulls || (empty && reference.Param.Sources.Count > 0))
                                              : (hasNulls || (empty && reference.Param.Recipients.Count > 0));
                if (!interesting) continue;

                // Propagated iff any upstream param is itself bad —
                // otherwise this is the source, which is what to fix first.
                var propagated = reference.Param.Sources.Any(source =>
                {
                    // Only direct sources are checked, one level up. A parameter counts as
                    // propagated when any immediate feed has nulls or is empty, and as a source
                    // otherwise, including when nothing feeds it.
                    var (sourceNulls, sourceEmpty) = ParamIssue(source);
                    return sourceNulls || sourceEmpty;
                });
                found.Add(new Dictionary<string, object?>
                {
                    ["NodeID"] = store.GetId(obj.InstanceGuid),
                    ["Node"] = obj.Name ?? "",
                    ["Nickname"] = obj.NickName ?? "",
                    ["Param"] = reference.Param.Name ?? "",
                    ["Kind"] = reference.Kind,
                    ["Issue"] = hasNulls ? "nulls" : "empty",
                    ["Classification"] = propagated ? "propagated" : "source",
                });
            }
        }

        // Each list is cut to 60 entries, while sourceCount and propagatedCount still count every
        // finding.
        var sources = found.Where(p => Equals(p["Classification"], "source")).Take(60).ToList();
        var propagatedHits = found.Where(p => Equals(p["Classification"], "propagated")).Take(60).ToList();
        // The hint is null when findings exist but all of them are propagated.
        return RavenNativeResult.FromPayload(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["action"] = "nulls",
            ["document"] = RavenGhNativeDocument.PublicDocument(owner, doc),
            ["sourceCount"] = found.Count(p => Equals(p["Classification"], "source")),
            ["propagatedCount"] = found.Count(p => Equals(p["Classification"], "propagated")),
            ["hint"] = sources.Count > 0 ? "Fix source params first; propagated issues usually clear themselves." : found.Count == 0 ? "No null/empty issues found." : null,
            ["sources"] = sources,
            ["propagated"] = propagatedHits,
        }, true, 0, null);
    }
}
