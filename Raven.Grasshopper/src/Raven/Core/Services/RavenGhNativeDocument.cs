/*
 * Picks which open Grasshopper document a command acts on for a Rhino document, and writes JSON
 * projections of that document under a per-document workspace folder. `Solve` and `Export` call
 * `Resolve` first. It tries an explicit selector, then the pin stored in target.json, and finally
 * falls back to the only open document. `WriteProjection` writes canvas.json and, in compact mode,
 * an identical base-canvas.json. `Solve` compares against that base to refuse running while edits
 * are unapplied, then solves and returns a capped diagnostic payload. Every file goes through a
 * temp file followed by a replace.
 */
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CybeBex;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Raven.Core.Services;

internal static class RavenGhNativeDocument
{
    /// <summary>
    /// Workspace folder that CybeBexServer resolves for this Rhino document, plus .raven/gh; the
    /// pin file and every per-document folder sit below it.
    /// </summary>
    internal static string Root(RhinoDoc owner) => Path.Combine(CybeBexServer.ResolveDocumentWorkspace(owner), ".raven", "gh");
    /// <summary>
    /// String values are returned as they are and other kinds as their JSON text, so a number 5
    /// gives "5". The fallback is used only when args is not an object or the property is absent.
    /// </summary>
    internal static string Text(JsonElement args, string name, string fallback = "") => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var e) ? (e.ValueKind == JsonValueKind.String ? e.GetString() ?? fallback : e.ToString()) : fallback;
    /// <summary>
    /// True only for JSON true or the strings 1, true, yes or on in any case; the number 1 and
    /// every other string are false.
    /// </summary>
    internal static bool Bool(JsonElement args, string name) => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var e) && (e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.String && new[] { "1", "true", "yes", "on" }.Contains(e.GetString()?.ToLowerInvariant())));
    /// <summary>
    /// Returns a value only for a JSON number that fits Int32; the string "5" or 5.5 give null.
    /// </summary>
    internal static int? Int(JsonElement args, string name) => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : null;
    internal static IReadOnlyList<GH_Document> OpenDocuments(RhinoDoc owner) => RavenGhDocuments.OwnedBy(owner.RuntimeSerialNumber);
    /// <summary>
    /// Order: explicit selector, then pinned GUID, then the single open document. Each failure
    /// carries the list of open documents so the caller can choose one.
    /// </summary>
    internal static GH_Document? Resolve(RhinoDoc owner, JsonElement args, out RavenNativeResult? failure)
    {
        var docs = OpenDocuments(owner);
        // Built before any branch so every failure payload can list the choices; each entry
        // re-reads target.json through PublicDocument.
        var open = docs.Select(doc => PublicDocument(owner, doc)).ToList();
        if (docs.Count == 0) { failure = RavenNativeResult.Failure("No Grasshopper document is open for the routed Rhino document. Create one with `ravengh new` (never construct GH_Document yourself).", 1, new Dictionary<string, object?> { ["ok"] = false, ["error"] = "No Grasshopper document is open for the routed Rhino document. Create one with `ravengh new` (never construct GH_Document yourself).", ["openDocuments"] = Array.Empty<object>() }); return null; }
        var selector = Text(args, "doc");
        // "document" is consulted only when "doc" is missing or empty.
        if (selector.Length == 0) selector = Text(args, "document");
        if (selector.Length > 0)
        {
            var matched = Match(docs, selector);
            // Several matches are reported as an error rather than taking the first one.
            if (matched.Count == 1) { failure = null; return matched[0]; }
            var message = matched.Count > 1 ? $"selector '{selector}' matches {matched.Count} open documents" : $"no open Grasshopper document matches '{selector}'";
            failure = RavenNativeResult.Failure(message, 1, new Dictionary<string, object?> { ["ok"] = false, ["error"] = message, ["openDocuments"] = open });
            return null;
        }
        var pinPath = Path.Combine(Root(owner), "target.json");
        var json = ReadObject(pinPath);
        var pinnedGuid = json?["documentGuid"]?.Value<string>();
        if (!string.IsNullOrEmpty(pinnedGuid))
        {
            var pinned = docs.FirstOrDefault(doc => string.Equals(doc.DocumentID.ToString(), pinnedGuid, StringComparison.Ordinal));
            if (pinned != null)
            {
                // A pin that another Rhino process wrote is rewritten so it carries this process
                // id; a pin from this process is left as it is.
                if (json?["rhinoPid"]?.Value<int?>() != FrameworkCompatibility.CurrentProcessId) { SavePin(owner, pinned); }
                failure = null; return pinned;
            }
            // When this process wrote the pin and its document has since closed, resolution fails
            // instead of quietly switching to another document.
            if (json?["rhinoPid"]?.Value<int?>() == FrameworkCompatibility.CurrentProcessId)
            {
                var message = $"Pinned Grasshopper document is no longer open: {json?["displayName"] ?? json?["documentGuid"]}. Pin another with `ravengh use <doc>`.";
                failure = RavenNativeResult.Failure(message, 1, new Dictionary<string, object?> { ["ok"] = false, ["error"] = message, ["pinned"] = json?.ToObject<Dictionary<string, object?>>(), ["openDocuments"] = open });
                return null;
            }
            // A pin from another process whose document is not open is dropped, ignoring delete
            // errors, and resolution continues to the single-document fallback.
            try { File.Delete(pinPath); } catch { }
        }
        // A sole open document is pinned automatically, so later calls resolve through the pin.
        if (docs.Count == 1) { SavePin(owner, docs[0]); failure = null; return docs[0]; }
        failure = RavenNativeResult.Failure("Multiple Grasshopper documents are open and none is pinned. Pick one with `ravengh use <doc>` or pass --doc.", 1, new Dictionary<string, object?> { ["ok"] = false, ["error"] = "Multiple Grasshopper documents are open and none is pinned. Pick one with `ravengh use <doc>` or pass --doc.", ["openDocuments"] = open });
        return null;
    }
    /// <summary>
    /// A GUID match, ignoring case, wins only when exactly one document has it. Otherwise the
    /// selector, with backslashes turned to slashes, is matched against the full path, a path
    /// suffix, or the display name. The name may also carry a trailing '*'. For example,
    /// "proj/a.gh" matches C:\work\proj\a.gh through the suffix rule.
    /// </summary>
    private static List<GH_Document> Match(IReadOnlyList<GH_Document> docs, string selector)
    {
        var exact = docs.Where(doc => string.Equals(doc.DocumentID.ToString(), selector, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1) return exact;
        var normalized = selector.Replace('\\', '/');
        return docs.Where(doc => { var path = (doc.FilePath ?? "").Replace('\\', '/'); var name = doc.DisplayName ?? ""; return string.Equals(path, normalized, StringComparison.OrdinalIgnoreCase) || (path.Length > 0 && path.EndsWith("/" + normalized, StringComparison.OrdinalIgnoreCase)) || string.Equals(name, selector, StringComparison.OrdinalIgnoreCase) || string.Equals(name, selector + "*", StringComparison.OrdinalIgnoreCase); }).ToList();
    }
    /// <summary>
    /// `isActive` compares against the active canvas by reference or by GUID. `isPinned` compares
    /// the GUID string in target.json exactly.
    /// </summary>
    internal static Dictionary<string, object?> PublicDocument(RhinoDoc owner, GH_Document doc)
    {
        var pin = ReadObject(Path.Combine(Root(owner), "target.json"));
        var active = Instances.ActiveCanvas?.Document;
        return new Dictionary<string, object?> { ["guid"] = doc.DocumentID.ToString(), ["name"] = doc.DisplayName ?? "", ["path"] = doc.FilePath ?? "", ["nodeCount"] = doc.ObjectCount, ["isActive"] = ReferenceEquals(active, doc) || active?.DocumentID == doc.DocumentID, ["isPinned"] = string.Equals(pin?["documentGuid"]?.Value<string>(), doc.DocumentID.ToString(), StringComparison.Ordinal) };
    }
    /// <summary>
    /// The stored rhinoPid is what `Resolve` later uses to tell this process's pins from another
    /// process's.
    /// </summary>
    private static void SavePin(RhinoDoc owner, GH_Document doc) => WriteJson(Path.Combine(Root(owner), "target.json"), new JObject { ["documentGuid"] = doc.DocumentID.ToString(), ["filePath"] = doc.FilePath ?? "", ["displayName"] = doc.DisplayName ?? "", ["pinnedAt"] = UtcNow(), ["rhinoPid"] = FrameworkCompatibility.CurrentProcessId });
    /// <summary>
    /// The folder name is a slug of the display name plus the first 8 hex digits of the GUID. For
    /// example, "My Def.gh" gives my-def-gh-1a2b3c4d. The slug is cut to 40 characters and becomes
    /// "untitled" when nothing alphanumeric remains, so renaming a document changes its folder.
    /// </summary>
    internal static string DocumentDirectory(RhinoDoc owner, GH_Document doc)
    {
        var slug = Regex.Replace(doc.DisplayName ?? "untitled", "[^a-zA-Z0-9]+", "-").Trim('-').ToLowerInvariant();
        if (slug.Length > 40) slug = slug[..40];
        if (slug.Length == 0) slug = "untitled";
        var id = doc.DocumentID.ToString("N")[..8].ToLowerInvariant();
        return Path.Combine(Root(owner), "docs", $"{slug}-{id}");
    }
    internal static string CanvasPath(RhinoDoc owner, GH_Document doc) => Path.Combine(DocumentDirectory(owner, doc), "canvas.json");
    internal static string FullCanvasPath(RhinoDoc owner, GH_Document doc) => Path.Combine(DocumentDirectory(owner, doc), "full-canvas.json");
    internal static string BaseCanvasPath(RhinoDoc owner, GH_Document doc) => Path.Combine(DocumentDirectory(owner, doc), "base-canvas.json");
    /// <summary>
    /// UTC at whole-second precision in ISO 8601 form with a Z suffix.
    /// </summary>
    internal static string UtcNow() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    internal static string Posix(string path) => path.Replace('\\', '/');
    /// <summary>
    /// A missing file, unreadable text, or JSON that is not an object all yield null.
    /// </summary>
    internal static JObject? ReadObject(string path) { try { return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null; } catch { return null; } }
    /// <summary>
    /// Creates the parent folder, writes UTF-8 without BOM to path.tmp, then replaces the target.
    /// This keeps readers from seeing a partly written file.
    /// </summary>
    internal static void WriteJson(string path, JToken value, Formatting formatting = Formatting.Indented)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, value.ToString(formatting), new UTF8Encoding(false));
        FrameworkCompatibility.replace_file(temp, path);
    }

    /// <summary>
    /// Refuses to run while edits are unapplied. Otherwise it solves, always rewrites the compact
    /// projection, and returns diagnostics, a few outputs and an optional save result.
    /// </summary>
    internal static RavenNativeResult Solve(RhinoDoc owner, JsonElement args)
    {
        var doc = Resolve(owner, args, out var failure);
        if (doc == null) return failure!;
        var canvasPath = CanvasPath(owner, doc);
        var basePath = BaseCanvasPath(owner, doc);
        // When both files exist and either cannot be parsed or they differ in any token,
        // canvas.json is treated as holding an unapplied proposal.
        if (File.Exists(canvasPath) && File.Exists(basePath))
        {
            var editedCanvas = ReadObject(canvasPath); var baseCanvas = ReadObject(basePath);
            if (editedCanvas == null || baseCanvas == null || !JToken.DeepEquals(editedCanvas, baseCanvas)) return RavenNativeResult.Failure("canvas.json has unapplied edits. Run ravengh apply before solving; the proposal was preserved.");
        }
        // A fresh editable export supplies the script file names that the live document uses now.
        var fresh = JObject.Parse(new IgniteCanvasService(RavenObjectStore.For(doc)).ExportToJson(doc, true));
        var baseline = ReadObject(basePath);
        if (baseline != null)
        {
            // References to script files that the live export no longer lists are removed from a
            // clone of the baseline. `HasPendingEdits` then judges only files that still belong to
            // live nodes.
            var liveFiles = new HashSet<string>(RavenGhScriptFiles.Nodes(fresh).Select(n => (string?)n["ScriptFile"]).Where(p => p != null)!);
            var proposal = (JObject)baseline.DeepClone();
            foreach (var stale in RavenGhScriptFiles.Nodes(proposal)
                .Where(n => n["ScriptFile"] != null && !liveFiles.Contains((string)n["ScriptFile"]!)))
                stale.Remove("ScriptFile");
            if (RavenGhScriptFiles.HasPendingEdits(DocumentDirectory(owner, doc), proposal))
                return RavenNativeResult.Failure("Script files have unapplied edits. Run ravengh apply before solving; the files were preserved.");
        }
        RavenGhAuthoring.Release(doc);
        var blocker = RavenGhSolveState.Blocker(doc);
        // A blocker ends the call before any solve or projection write, with status "blocked".
        if (blocker != null) return RavenNativeResult.Failure(blocker, 1, new { ok = false, action = "solve", status = "blocked", runtimeStale = true, error = blocker });
        if (Bool(args, "fullSolve"))
        {
            // Passing false to ExpireSolution only marks objects expired; the recompute happens in
            // the solve below. Locked objects keep their results.
            foreach (var obj in doc.Objects.OfType<IGH_ActiveObject>().Where(obj => !obj.Locked)) obj.ExpireSolution(false);
        }
        // True when any active object has not finished, which tells the solve helper whether work
        // is outstanding.
        var pending = doc.Objects.OfType<IGH_ActiveObject>().Any(obj => !RavenGhSolveState.IsComplete(obj));
        var error = RavenGhSolveState.Solve(doc, pending, out var triggered, out var unfinished);
        // Written even when the solve reports an error, so canvas.json and base-canvas.json
        // reflect the document as it stands now.
        var projectionPath = WriteProjection(owner, doc, false, "solve");
        var projection = JObject.Parse(File.ReadAllText(projectionPath));
        var nodes = RavenGhScriptFiles.Nodes(projection).ToList();
        // Nodes with only warnings count here for diagnostics, but `ok` below depends only on
        // errors.
        var failures = nodes.Where(node => ((node["Runtime"]?["Errors"] as JArray)?.Count ?? 0) > 0 || ((node["Runtime"]?["Warnings"] as JArray)?.Count ?? 0) > 0).ToList();
        // At most 12 input summaries are shared across all diagnostics, at most 4 per node, and
        // none when the solve failed. Example: five failing nodes with six inputs each show 4, 4,
        // 4, 0, 0 inputs, with inputsOmitted of 2, 2, 2, 6, 6.
        var inputBudget = error == null ? 12 : 0;
        var diagnostics = failures.Take(20).Select(node => {
            var inputs = (node["Inputs"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var portsShown = inputs.Take(Math.Min(4, inputBudget)).Select((port, index) => { var name = Truncate(port["Name"], 120); var data = port["Runtime"]?["DataSummary"] as JObject; return new { name, data = data == null ? null : new { branches = data["Branches"], items = data["Items"], nullCount = data["NullCount"], emptyBranches = data["EmptyBranches"], types = (data["Types"] as JArray ?? new JArray()).Take(6).Select(t => Truncate(t, 60)).ToList(), paths = Truncate(data["PathPreview"], 240) }, drill = $"ravengh tree {node["ID"]}.in{index}" }; }).ToList();
            // The shared budget works because ToList runs this Select over the nodes in order.
            inputBudget -= portsShown.Count;
            return new { nodeId = node["ID"], scriptFile = node["ScriptFile"], errors = node["Runtime"]?["Errors"], warnings = node["Runtime"]?["Warnings"], inputs = portsShown, inputsOmitted = inputs.Count - portsShown.Count };
            }).ToList();
        // Every output port of every node is collected; the payload keeps 12 and shows none when
        // the solve errored.
        var outputs = nodes.SelectMany(node => (node["Outputs"] as JArray ?? new JArray()).OfType<JObject>().Select(port => new { nodeId = node["ID"], scriptFile = node["ScriptFile"], portName = port["Name"], runtime = port["Runtime"], drill = $"ravengh tree {node["ID"]}.{port["Name"]}" })).ToList();

        string? savedPath = null; string? saveError = null;
        // Saving is attempted only after a clean solve. An unsaved document or a false return from
        // SaveQuiet ends up in saveError instead of throwing.
        if (Bool(args, "save") && error == null)
        {
            try { if (string.IsNullOrWhiteSpace(doc.FilePath)) throw new InvalidOperationException("Save the definition to a file first, or create it with ravengh new <filename.gh>."); if (!new GH_DocumentIO { Document = doc }.SaveQuiet(doc.FilePath)) throw new InvalidOperationException("Grasshopper could not save the definition."); savedPath = doc.FilePath; } catch (Exception ex) { saveError = ex.Message; }
        }
        // A failed save makes the result not ok, even though the projection has already been
        // written.
        var ok = error == null && saveError == null && !nodes.Any(node => ((node["Runtime"]?["Errors"] as JArray)?.Count ?? 0) > 0);
        var payload = new Dictionary<string, object?> { ["ok"] = ok, ["action"] = "solve", ["status"] = error == null ? "completed" : "pending", ["runtimeStale"] = error != null, ["triggered"] = triggered, ["unfinishedObjects"] = unfinished, ["error"] = error, ["canvasPath"] = Posix(projectionPath), ["diagnostics"] = diagnostics, ["diagnosticsOmitted"] = Math.Max(0, failures.Count - 20), ["outputs"] = error == null ? outputs.Take(12).ToList() : null, ["outputsOmitted"] = Math.Max(0, outputs.Count - 12), ["savedPath"] = savedPath, ["saveError"] = saveError };
        // Error text prefers the solve error, then the save error, then a generic message when
        // only component errors remain.
        return new RavenNativeResult { Ok = ok, Status = ok ? 0 : 1, Stdout = JsonConvert.SerializeObject(payload, Formatting.Indented) + Environment.NewLine, Error = error ?? saveError ?? (ok ? null : "Components reported runtime errors; inspect diagnostics.") };
    }

    internal static RavenNativeResult Export(RhinoDoc owner, JsonElement args)
    {
        // The "solve" flag hands the whole call to `Solve`, which resolves the document again.
        var doc = Resolve(owner, args, out var failure); if (doc == null) return failure!;
        if (Bool(args, "solve")) return Solve(owner, args);
        // A full export goes to full-canvas.json and leaves canvas.json and base-canvas.json
        // untouched.
        var full = Bool(args, "full"); var path = WriteProjection(owner, doc, full, full ? "full-export" : "export");
        return RavenNativeResult.FromPayload(new Dictionary<string, object?> { ["ok"] = true, ["canvasPath"] = Posix(path) });
    }
    /// <summary>
    /// Rewrites the compact projection and its base, labelling it with the caller's tag.
    /// </summary>
    internal static string RefreshMirror(RhinoDoc owner, GH_Document doc, string updatedBy) => WriteProjection(owner, doc, false, updatedBy);
    private static string WriteProjection(RhinoDoc owner, GH_Document doc, bool full, string updatedBy)
    {
        // Runtime currency is captured before exporting; it decides RuntimeGraphHash and
        // RuntimeStale below.
        var editable = !full; var runtimeCurrent = LiveRuntimeCurrent(doc);
        var canvasService = new IgniteCanvasService(RavenObjectStore.For(doc));
        IgniteCanvasService.EnforceGroupPickOrder(doc);
        var projection = JObject.Parse(canvasService.ExportToJson(doc, editable));
        // A plugin that exports any other schema stops the write before any file changes.
        if ((string?)projection["SchemaVersion"] != "raven.canvas.v1") throw new InvalidOperationException("The loaded Grasshopper plugin does not export raven.canvas.v1. Restart Rhino after rebuilding Raven.");
        var nodes = projection["Nodes"] as JArray ?? new JArray();
        var groups = projection["Groups"] as JArray ?? new JArray();
        int errors = 0, warnings = 0; foreach (var node in nodes.OfType<JObject>()) { errors += (node["Runtime"]?["Errors"] as JArray)?.Count ?? 0; warnings += (node["Runtime"]?["Warnings"] as JArray)?.Count ?? 0; }
        var path = full ? FullCanvasPath(owner, doc) : CanvasPath(owner, doc);
        var index = RavenGhIndexService.Status(owner, false);
        // MergeBaseToken is a new GUID on every compact write and null in full mode.
        // RuntimeGraphHash is copied only when the live runtime is current.
        projection["Metadata"] = new JObject { ["Path"] = Posix(path), ["Role"] = editable ? "editable-proposal-with-live-runtime" : "read-only-full-projection", ["Discovery"] = new JObject { ["ProjectionMode"] = editable ? "compact" : "full", ["FullCanvasPath"] = Posix(FullCanvasPath(owner, doc)), ["FullExportCommand"] = "ravengh export --full", ["ComponentIndexPath"] = Posix(RavenGhIndexService.IndexPath(owner)), ["RuntimeTreeCommand"] = "ravengh tree <nodeId>[.<param>]", ["ComponentIndexStatus"] = index }, ["RuntimeOwnership"] = "live-grasshopper-only", ["RuntimeGraphHash"] = runtimeCurrent ? projection["GraphHash"]?.DeepClone() : null, ["MergeBaseToken"] = editable ? Guid.NewGuid().ToString("N") : null, ["UpdatedBy"] = updatedBy, ["UpdatedAt"] = UtcNow(), ["Document"] = new JObject { ["Guid"] = doc.DocumentID.ToString(), ["DisplayName"] = doc.DisplayName ?? "", ["FilePath"] = doc.FilePath ?? "" }, ["TagLabel"] = JObject.FromObject(RavenCanvasGeometryService.TagLabelMetrics(doc)), ["NodeCount"] = nodes.Count, ["GroupCount"] = groups.Count, ["Errors"] = errors, ["Warnings"] = warnings, ["RuntimeStale"] = !runtimeCurrent };
        // In full mode the script files are refreshed under the tag "apply", whatever the caller
        // passed.
        RavenGhScriptFiles.Refresh(doc, DocumentDirectory(owner, doc), projection.ToString(), full ? "apply" : updatedBy);
        WriteJson(path, projection);
        // The base copy gets the same content, including the token, so canvas.json and
        // base-canvas.json start out equal for Solve's check.
        if (editable) { WriteJson(BaseCanvasPath(owner, doc), projection); }
        return path;
    }
    private static bool LiveRuntimeCurrent(GH_Document doc) => RavenGhSolveState.IsCurrent(doc);
    /// <summary>
    /// Example: a 130-character value with the default limit becomes its first 120 characters
    /// followed by an ellipsis.
    /// </summary>
    internal static string Truncate(JToken? value, int limit = 120) { var s = value?.ToString() ?? ""; return s.Length > limit ? s[..limit] + "…" : s; }
}
