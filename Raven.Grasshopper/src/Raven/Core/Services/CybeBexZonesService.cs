/*
 * Keeps a per-document zone policy, a JSON object with a "zones" array, in two places: the
 * Grasshopper document's value table and a zones.json mirror file in the document directory. Both
 * are always written through Publish, which saves the file atomically, refreshes the per-document
 * Cache, and, when the content really changed, marks the document modified, can record an undo
 * step and notifies PolicyChanged observers. PushSidecarIfNewer settles which copy wins. Get
 * throttles that check and hands out copies of the cached descriptors. Write and PublishLayout go
 * the other way, turning zones into JSON before publishing.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CybeBex;
using System.Runtime.CompilerServices;
namespace Raven.Core.Services;
internal static class CybeBexZonesService
{
    /// <summary>Validated export of the current zone policy.</summary>
    public static JArray Export(GH_Document document)
    {
        // The mirror is synced before the read, so a newer zones.json is adopted first. Only JSON,
        // format and IO failures are wrapped with document context; other exceptions pass through
        // unchanged.
        try { PushSidecarIfNewer(document); return RavenCanvasContracts.ValidateZones(StoredPolicy(document) ?? EmptyPolicy); }
        catch (Exception ex) when (ex is JsonException or FormatException or IOException)
        { throw new InvalidOperationException($"Cannot export Raven zone policy for Grasshopper document '{document.DisplayName}' ({document.DocumentID}). Check {DocumentKey} and its zones.json mirror. {ex.Message}", ex); }
    }
    internal sealed class Zone
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Mode = "locked";
        public string Group;
        public int? Node;
        public RectangleF? Rect;
        public bool AllowReferences = true;
        public string Label;
        /// <summary>
        /// A zone counts as bound when it follows a group or a node rather than only a fixed
        /// rectangle.
        /// </summary>
        public bool Bound { get { return Group != null || Node != null; } }
        /// <summary>
        /// A shallow copy is enough because every field is a string or a value type, so a clone can
        /// be edited without touching the cached zone.
        /// </summary>
        public Zone Clone() { return (Zone)MemberwiseClone(); }
    }
    /// <summary>Current descriptors; the zones.json mirror is checked at most once per StatThrottle.</summary>
    public static IReadOnlyList<Zone> Get(GH_Document document)
    {
        Cache cache = Caches.GetOrCreateValue(document);
        // Cache.Checked starts at DateTime.MinValue, so the first call always checks the mirror.
        // After that, calls less than one second apart reuse the cache.
        if (DateTime.UtcNow - cache.Checked >= StatThrottle)
        {
            cache.Checked = DateTime.UtcNow;
            // Sync failures are swallowed so the last good cached zones are still returned.
            try { PushSidecarIfNewer(document); } catch { }
        }
        // Clones keep callers from mutating the cached list that Publish replaces.
        return cache.Zones.Select(z => z.Clone()).ToArray();
    }
    static void AtomicWrite(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The random suffix keeps concurrent writers from sharing a temp file.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // Replace swaps an existing file in one step; Move covers the first write. The finally
        // block removes the temp file only if a step failed before it was renamed.
        try { File.WriteAllText(temp, text); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    static void Publish(GH_Document document, string path, string text, bool undo)
    {
        // Parsing validates the text first, so an invalid policy throws before anything is
        // written.
        IReadOnlyList<Zone> revision = Parse(text);
        string before = StoredPolicy(document) ?? EmptyPolicy;
        RavenCanvasContracts.ValidateZones(before);
        // The comparison is structural, so a change in whitespace or formatting alone does not
        // count as a change, although the file and store are still rewritten.
        bool changed = !JToken.DeepEquals(JObject.Parse(before), JObject.Parse(text));
        AtomicWrite(path, text);
        document.ValueTable.SetValue(DocumentKey, text);
        Cache cache = Caches.GetOrCreateValue(document);
        cache.Path = path;
        // The file's own write time is stored so PushSidecarIfNewer does not treat this write as
        // an outside edit.
        cache.Stamp = File.GetLastWriteTimeUtc(path).Ticks;
        cache.Content = text;
        cache.Zones = revision;
        cache.Checked = DateTime.UtcNow;
        // The caches are refreshed even for identical content, but the document is not marked
        // modified and no undo step or notification is issued.
        if (!changed)
            return;
        document.Modified();
        if (undo)
            document.UndoUtil.RecordEvent("Raven zones", new ZoneUndo(before, text));
        // Each observer runs in its own try block, so one failing handler is reported and the rest
        // still run.
        foreach (Action<GH_Document> observer in PolicyChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { observer(document); }
            catch (Exception ex) { CybeBexDiagnostics.Report("gh_zones_observer_failed", ex.Message, RavenLogLevel.Warn, ex); }
        }
    }
    internal static void PublishLayout(GH_Document document, JArray zones)
    {
        string path = ResolvePath(document) ?? throw new IOException("No zone mirror path");
        // The deep clone keeps the caller's array separate from the published object. No undo step
        // is recorded.
        Publish(document, path, new JObject { ["zones"] = (JArray)zones.DeepClone() }.ToString(), false);
    }
    const string DocumentKey = "Raven.Zones", EmptyPolicy = "{\"zones\":[]}";
    internal static event Action<GH_Document> PolicyChanged;
    /// <summary>Refresh: a new path or a diverged store republishes the stored policy, a missing
    /// mirror is seeded, and a mirror with a new timestamp is adopted with undo.</summary>
    public static void PushSidecarIfNewer(GH_Document document)
    {
        string path = ResolvePath(document);
        if (path == null)
            return;
        Cache cache = Caches.GetOrCreateValue(document);
        string stored = StoredPolicy(document);
        // On the first call Cache.Path is null, so this branch always runs. It also runs when the
        // directory changed or the value table no longer matches what was last published.
        if (cache.Path != path || (cache.Content != null && stored != cache.Content))
        {
            // An unreadable existing mirror throws here rather than being silently overwritten by
            // the stored policy.
            if (File.Exists(path)) RavenCanvasContracts.ValidateZones(File.ReadAllText(path));
            // The stored policy takes priority over the file in this case.
            if (stored != null) { Publish(document, path, stored, false); return; }
        }
        if (!File.Exists(path))
        {
            // A missing mirror is seeded from the store, or from an empty policy.
            Publish(document, path, stored ?? EmptyPolicy, false);
            return;
        }
        long stamp = File.GetLastWriteTimeUtc(path).Ticks;
        // Stamp starts at -1, so a mirror that has never been published is always adopted.
        if (cache.Path == path && cache.Stamp == stamp) return;
        // An outside edit of the mirror is adopted with an undo step, so the user can revert it.
        Publish(document, path, File.ReadAllText(path), true);
    }
    static string StoredPolicy(GH_Document document)
    {
        if (!document.ValueTable.ConstainsEntry(DocumentKey))
            return null;
        string text = document.ValueTable.GetValue(DocumentKey, "");
        // An empty stored value counts as absent unless this document already has published
        // content.
        if (text == "" && (!Caches.TryGetValue(document, out Cache cache) || cache.Content == null))
            return null;
        return text;
    }
    /// <summary>
    /// Weak keys let cache entries die with their documents.
    /// </summary>
    static readonly ConditionalWeakTable<GH_Document, Cache> Caches = new();
    static readonly TimeSpan StatThrottle = TimeSpan.FromSeconds(1);
    sealed class Cache { public string Path; public string Content; public long Stamp = -1; public DateTime Checked = DateTime.MinValue; public IReadOnlyList<Zone> Zones = Array.Empty<Zone>(); }
    static string ResolvePath(GH_Document document)
    {
        Rhino.RhinoDoc rhinoDocument = document.RhinoDocument;
        return rhinoDocument == null ? null : Path.Combine(RavenGhNativeDocument.DocumentDirectory(rhinoDocument, document), "zones.json");
    }
    static IReadOnlyList<Zone> Parse(string text)
    {
        var zones = new List<Zone>();
        foreach (JToken token in RavenCanvasContracts.ValidateZones(text))
        {
        if (token is not JObject z) continue;
        string mode = (string)z["mode"];
        if (mode != "locked" && mode != "workspace") continue;
#pragma warning disable CS8629
        RectangleF? rect = null;
        // Min and max put the corners in order, so [10,20,0,5] becomes Left 0, Top 5, Right 10,
        // Bottom 20.
        if (z["rect"] is JArray r && r.Count == 4)
            rect = RectangleF.FromLTRB(
                Math.Min((float)r[0], (float)r[2]), Math.Min((float)r[1], (float)r[3]),
                Math.Max((float)r[0], (float)r[2]), Math.Max((float)r[1], (float)r[3]));
#pragma warning restore CS8629
        string group = (string)z["group"];
        // A node is accepted only as a JSON integer; any other type is treated as no node.
        int? node = z["node"]?.Type == JTokenType.Integer ? (int)z["node"] : null;
        // Entries with no rectangle, group or node have no place on the canvas, so they are
        // dropped.
        if (rect == null && string.IsNullOrWhiteSpace(group) && node == null)
            continue;
        zones.Add(new Zone
        {
            Id = (string)z["id"] ?? Guid.NewGuid().ToString("N"),
            Mode = mode,
            Group = string.IsNullOrWhiteSpace(group) ? null : group,
            Node = node,
            AllowReferences = (bool?)z["allowReferences"] ?? true,
            Rect = rect,
            Label = (string)z["label"]
        });
        }
        return zones;
    }
    /// <summary>Serializes the zones and publishes them with undo; false when there is no mirror path or saving fails.</summary>
    public static bool Write(GH_Document document, IReadOnlyList<Zone> zones)
    {
        try
        {
            string path = ResolvePath(document);
            if (path == null) return false;
            var jsonZones = new JArray();
            foreach (Zone z in zones)
            {
                var o = new JObject { ["id"] = z.Id ?? Guid.NewGuid().ToString("N"), ["mode"] = z.Mode };
                if (z.Group != null) o["group"] = z.Group;
                if (z.Node != null) o["node"] = z.Node.Value;
                // Default values are omitted: allowReferences is written only when false, and the
                // label only when it is not blank.
                if (!z.AllowReferences) o["allowReferences"] = false;
                // The rectangle is written as Left, Top, Right, Bottom, the order Parse reads
                // back.
                if (z.Rect is RectangleF r) o["rect"] = new JArray(r.Left, r.Top, r.Right, r.Bottom);
                if (!string.IsNullOrWhiteSpace(z.Label)) o["label"] = z.Label;
                jsonZones.Add(o);
            }
            Publish(document, path, new JObject { ["zones"] = jsonZones }.ToString(), true);
            return true;
        }
        catch (Exception ex) { CybeBexDiagnostics.Report("gh_zones_write_failed", ex.Message, RavenLogLevel.Warn, ex); Rhino.UI.Dialogs.ShowMessage("Zones could not be saved: " + ex.Message, "Raven zones"); return false; }
    }
    public static RectangleF? GroundOf(GH_Document document, Zone zone)
    {
        if (zone.Node != null)
        {
            // The node number is resolved to a live object through the object store. If it has no
            // object or bounds, the stored Rect is used.
            Guid? guid = RavenObjectStore.For(document).GetGuid(zone.Node.Value);
            RectangleF? b = guid is Guid g ? document.FindObject(g, false)?.Attributes?.Bounds : null;
            // A margin of 12 on each side is added; bounds (0,0,100,50) become (-12,-12,124,74).
            if (b is RectangleF bounds) { bounds.Inflate(12f, 12f); return bounds; }
            return zone.Rect;
        }
        Guid? groupGuid = zone.Group == null ? null : RavenObjectStore.For(document).GetGroupGuid(zone.Group);
        if (groupGuid is not Guid groupGuidValue)
            return zone.Rect;
        foreach (IGH_DocumentObject o in document.Objects)
        {
            if (o is not GH_Group g || g.InstanceGuid != groupGuidValue) continue;
            // A lookup by instance GUID lets the walk below resolve member IDs.
            var objects = document.Objects.ToDictionary(o => o.InstanceGuid);
            var seen = new HashSet<Guid>(); var pending = new Stack<Guid>(g.ObjectIDs);
            RectangleF bounds = RectangleF.Empty;
            while (pending.Count > 0)
            {
                Guid id = pending.Pop();
                // The seen set stops groups that contain each other from looping forever. IDs with
                // no object are skipped.
                if (!seen.Add(id) || !objects.TryGetValue(id, out IGH_DocumentObject member)) continue;
                // Nested groups add their members instead of their own frame, so the area covers
                // only the leaf objects.
                if (member is GH_Group child) { foreach (Guid childId in child.ObjectIDs) pending.Push(childId); continue; }
                RectangleF r = member.Attributes?.Bounds ?? RectangleF.Empty;
                if (!r.IsEmpty) bounds = bounds.IsEmpty ? r : RectangleF.Union(bounds, r);
            }
            // A group with no measurable members falls back to the stored Rect.
            if (!bounds.IsEmpty) { bounds.Inflate(12f, 12f); return bounds; }
        }
        return zone.Rect;
    }
    /// <summary>
    /// Undo and redo republish the saved text with undo turned off, so restoring a policy does not
    /// add another undo step.
    /// </summary>
    private sealed class ZoneUndo : Grasshopper.Kernel.Undo.GH_UndoAction
    {
        private readonly string _before, _after;
        public ZoneUndo(string before, string after) { _before = before; _after = after; }
        private static void Restore(GH_Document doc, string text)
        {
            string path = ResolvePath(doc) ?? throw new IOException("No zone mirror path");
            Publish(doc, path, text, false);
            Grasshopper.Instances.ActiveCanvas?.Refresh();
        }
        protected override void Internal_Undo(GH_Document document) => Restore(document, _before);
        protected override void Internal_Redo(GH_Document document) => Restore(document, _after);
    }
}
