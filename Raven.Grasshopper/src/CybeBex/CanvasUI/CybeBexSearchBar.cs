/*
 * Builds a search index of named groups and "doors" (wired data nodes grouped by the signal they
 * carry) from the canvas.json mirror files found in every project workspace next to the current
 * document's workspace, and shows the results in a modeless Eto window. Show calls BuildIndex,
 * which keeps the parsed hits of each mirror keyed by the file's write time, and then calls
 * Create. Create wires a query box, a result list, a drawn preview, back/forward history and a
 * lock button, all through closures that share local state. Requery filters the hits on each
 * keystroke. Select and ApplySelection record history, rebuild the preview from the mirror through
 * LoadMirror, and focus the item in a live document when TargetDocFor finds one. Lock state is
 * read again on focus, on click and on policy-change events, and the policy handler is removed
 * when the form closes or is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Eto.Forms;
using Eto.Drawing;
using Raven.Core.Services;

namespace CybeBex.CanvasUI
{
    // Search over the canvas mirrors of every project workspace. The filter
    // reads the sidecar mirror files, never a live document; selecting an item
    // focuses it in its document when that document is open. The filter edits
    // no document.
    internal static class CybeBexSearchBar
    {
        /// <summary>
        /// Used both as the window's client width and to centre the window horizontally over the
        /// main Rhino window.
        /// </summary>
        private const int BarWidth = 732;

        // Per mirror file: its write time, the canvas identity and the parsed hits.
        private static readonly Dictionary<string, (long recorded, string guid, List<GroupHit> groups)> FileCache =
            new Dictionary<string, (long, string, List<GroupHit>)>();

        /// <summary>
        /// Runs two passes. The first finds every mirror, works out its canvas identity and keeps
        /// one winning file per identity. The second fills in parsed hits for the winners only,
        /// from the cache when possible. Afterwards the cache is pruned to files seen in this pass
        /// and to the 512 most recently written. Example: two project directories each hold a
        /// canvas.json with the same DocumentGuid, so only the one PreferSnapshot favours
        /// contributes hits.
        /// </summary>
        private static List<GroupHit> BuildIndex(Rhino.RhinoDoc owner)
        {
            // Unreadable directories are local state, not errors: they are skipped.
            string[] Directories(string path)
            {
                // A missing directory throws DirectoryNotFoundException, a subclass of
                // IOException, so an absent chats folder or .raven tree simply yields no entries.
                try { return Directory.GetDirectories(path); }
                catch (IOException) { return System.Array.Empty<string>(); }
                catch (System.UnauthorizedAccessException) { return System.Array.Empty<string>(); }
            }
            // Identity is the canvas guid read off the mirror, so the same
            // canvas found in several directories is listed once; per canvas
            // the preferred snapshot wins.
            var newest = new Dictionary<string, (string path, long recorded, JObject mirror)>();
            // Collects every mirror file that exists in this pass, winning or not, so the eviction
            // step below drops only entries whose files have disappeared.
            var seen = new HashSet<string>();
            // The root holding every project: the workspace's parent, or the
            // directory above it when that parent is a chats directory.
            string owningWorkspace = Path.GetFullPath(CybeBexServer.ResolveDocumentWorkspace(owner));
            // Example: for the workspace /p/chats/abc the parent is named "chats", so the root
            // becomes /p. For /p/proj1 the root is /p. The name test is an exact, case-sensitive
            // match.
            DirectoryInfo owningParent = Directory.GetParent(owningWorkspace);
            string root = owningParent?.Name == "chats"
                ? owningParent.Parent?.FullName
                : owningParent?.FullName;
            // GetParent returns null for a workspace at a filesystem root, and a chats folder at a
            // root has no parent either; in both cases there is nothing to scan.
            if (root == null) return new List<GroupHit>();
            // Every project under the root and under its shared chats
            // directory, plus this workspace; compared case-insensitively on
            // Windows.
            foreach (var project in Directories(root).Concat(Directories(Path.Combine(root, "chats")))
                                                     .Concat(new[] { owningWorkspace })
                                                     .Distinct(Rhino.Runtime.HostUtils.RunningOnWindows
                                                         ? StringComparer.OrdinalIgnoreCase
                                                         : StringComparer.Ordinal))
            foreach (var docs in Directories(Path.Combine(project, ".raven", "gh", "docs")))
            {
                var mirror = Path.Combine(docs, "canvas.json");
                if (!File.Exists(mirror)) continue;
                seen.Add(mirror);
                try
                {
                    // The last write time in ticks serves as the cache version, so any rewrite of
                    // the file forces a fresh parse.
                    long recorded = File.GetLastWriteTimeUtc(mirror).Ticks;
                    // Stays null when the cached entry is reused; the second pass then takes its
                    // hits from the cache or reads the file again.
                    JObject parsedMirror = null;
                    // A fresh parse stores the entry with a null hit list, which tells the second
                    // pass to run ParseMirror for it.
                    if (!FileCache.TryGetValue(mirror, out var hit) || hit.recorded != recorded)
                    {
                        parsedMirror = JObject.Parse(File.ReadAllText(mirror));
                        string g = parsedMirror["DocumentGuid"]?.ToString();
                        // No guid to group by: a path is guaranteed unique.
                        hit = (recorded, string.IsNullOrWhiteSpace(g) ? mirror : g, null);
                        FileCache[mirror] = hit;
                    }
                    // The first file seen for an identity is kept until PreferSnapshot picks a
                    // later one, given both write times and paths.
                    if (!newest.TryGetValue(hit.guid, out var best)
                      || RavenCanvasContracts.PreferSnapshot(recorded, mirror, best.recorded, best.path))
                        newest[hit.guid] = (mirror, recorded, parsedMirror);
                }
                catch (IOException) { }
                catch (System.UnauthorizedAccessException) { }
                catch (JsonException) { }
            }
            // Parsed once per file and kept until the file changes.
            var all = new List<GroupHit>();
            // Only the winning file per canvas identity is parsed into hits. Losers keep their
            // cache entry with whatever hit list it already had.
            foreach (var (mirror, _, parsed) in newest.Values)
            {
                try
                {
                    // Every winner was stored or found in FileCache during the first pass, so this
                    // lookup finds an entry.
                    var entry = FileCache[mirror];
                    // The hit list is null after a fresh parse, or when the entry was cached while
                    // losing to another snapshot. In the second case parsed is null too, and the
                    // file is read again here.
                    var hits = entry.groups
                               ?? ParseMirror(mirror, parsed ?? JObject.Parse(File.ReadAllText(mirror)));
                    // Storing the hits keeps the recorded time and identity, so the next
                    // BuildIndex reuses them while the file is unchanged.
                    FileCache[mirror] = (entry.recorded, entry.guid, hits);
                    all.AddRange(hits);
                }
                catch (IOException) { }
                catch (System.UnauthorizedAccessException) { }
                catch (JsonException) { }
            }
            // ToArray takes the keys up front because removing from a Dictionary while enumerating
            // it throws.
            foreach (var path in FileCache.Keys.Where(p => !seen.Contains(p)).ToArray())
                FileCache.Remove(path);
            // Bound the memory kept for cached rows, even while their files exist.
            foreach (var path in FileCache.OrderByDescending(kv => kv.Value.recorded)
                                          .Skip(512).Select(kv => kv.Key).ToArray())
                FileCache.Remove(path);
            return all;
        }

        // Word-wraps a description to at most maxLines lines, marking a cut
        // on the last one.
        private static List<string> WrapText(string text, int width, int maxLines)
        {
            // Example: "alpha beta gamma" with width 10 gives "alpha beta" (5 + 1 + 4 = 10, which
            // does not exceed the width) and then "gamma". A word longer than the width is never
            // split; it gets a line of its own.
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return lines;
            var line = "";
            // The split is on single spaces only, so runs of spaces produce empty words that add
            // extra spaces inside a line.
            foreach (var word in text.Split(' '))
            {
                // The test `line.Length > 0` keeps the first word of each line even when it alone
                // exceeds the width.
                if (line.Length > 0 && line.Length + word.Length + 1 > width) { lines.Add(line); line = word; }
                else line = line.Length == 0 ? word : line + " " + word;
            }
            if (line.Length > 0) lines.Add(line);
            // Example: five wrapped lines with maxLines 3 keep the first three, and " …" is
            // appended to the third.
            if (lines.Count > maxLines)
            {
                lines = lines.Take(maxLines).ToList();
                lines[maxLines - 1] += " …";
            }
            return lines;
        }

        // The last mirror loaded, reused while its file is unchanged.
        private static (string path, long recorded, JObject json)? MirrorCache;

        /// <summary>
        /// A single-slot cache that holds only the most recent path. Switching between two mirrors
        /// re-reads each on every switch. Any read or parse failure returns null, which callers
        /// treat as having nothing to preview.
        /// </summary>
        private static JObject LoadMirror(string path)
        {
            try
            {
                long recorded = File.GetLastWriteTimeUtc(path).Ticks;
                // The nullable tuple is matched with a property pattern, so an empty cache, a
                // different path or a newer write time all fall through to a fresh parse.
                if (MirrorCache is { } cached && cached.path == path && cached.recorded == recorded)
                    return cached.json;
                var json = JObject.Parse(File.ReadAllText(path));
                MirrorCache = (path, recorded, json);
                return json;
            }
            catch { return null; }
        }

        /// <summary>
        /// Bitmaps keyed by icon kind, drawn once and shared by every list row for as long as the
        /// process runs.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> Icons = new Dictionary<string, Bitmap>();

        // Row icons: a box with an arrow going in for an entry, a box with an
        // arrow going out for an exit, and a frame holding two blocks for a group.
        private static Bitmap KindIcon(string kind)
        {
            // Any kind other than "entry" or "exit" is drawn and cached as the group icon. Requery
            // passes "group" for every non-door hit.
            if (Icons.TryGetValue(kind, out var cached)) return cached;
            // A 16×16 canvas with alpha; the shapes below are placed in these pixel coordinates.
            var icon = new Bitmap(16, 16, PixelFormat.Format32bppRgba);
            using (var g = new Graphics(icon))
            {
                var fill = Color.FromArgb(100, 150, 210, 200);
                var edge = Color.FromArgb(60, 110, 180, 235);
                if (kind == "entry")
                {
                    // Entry: the box sits on the right (x 6 to 15), and the arrow runs from x 0 to
                    // the box's left edge, with its head at (5, 8).
                    var r = new RectangleF(6, 5, 9, 6);
                    g.FillRectangle(fill, r); g.DrawRectangle(edge, r);
                    g.DrawLine(edge, 0, 8, 5, 8); g.DrawLine(edge, 2.5f, 5.5f, 5, 8);
                    g.DrawLine(edge, 2.5f, 10.5f, 5, 8);
                }
                else if (kind == "exit")
                {
                    // Exit: the box sits on the left (x 1 to 10), and the arrow leaves its right
                    // side, with its head at (15, 8).
                    var r = new RectangleF(1, 5, 9, 6);
                    g.FillRectangle(fill, r); g.DrawRectangle(edge, r);
                    g.DrawLine(edge, 11, 8, 15, 8); g.DrawLine(edge, 12.5f, 5.5f, 15, 8);
                    g.DrawLine(edge, 12.5f, 10.5f, 15, 8);
                }
                else
                {
                    // A group: the frame first, the blocks on top.
                    var frame = Color.FromArgb(110, 110, 114, 235);
                    var fillc = Color.FromArgb(150, 150, 154, 235);
                    g.DrawRectangle(frame, new RectangleF(1, 2, 14, 12));
                    g.FillRectangle(fillc, new RectangleF(4, 5, 4, 3));
                    g.FillRectangle(fillc, new RectangleF(9, 8, 4, 3));
                }
            }
            Icons[kind] = icon;
            return icon;
        }

        // One hit per named group, and one per door: wired data nodes grouped
        // by the signal they carry. A mirror that fails to parse yields what
        // was read so far.
        private static List<GroupHit> ParseMirror(string mirror, JObject root)
        {
            // True when at least one input has a non-empty Connections array. A node without
            // Inputs counts as unwired.
            bool Wired(JObject node) =>
                (node["Inputs"] as JArray ?? new JArray()).OfType<JObject>()
                    .Any(ip => (ip["Connections"] as JArray)?.Count > 0);
            // An unwired data node can still be listed among a group's doors below, but it never
            // forms a signal door hit.
            bool DoorShaped(JObject node) => IsDataNode(node) && Wired(node);

            var hits = new List<GroupHit>();
            try
            {
                // Becomes an empty string when the mirror has no DocumentGuid; TargetDocFor then
                // cannot match any live document.
                string docGuid = root["DocumentGuid"]?.Value<string>() ?? "";
                // The slug is the name of the folder holding canvas.json, which is shown to the
                // user and also searched.
                string slug = Path.GetFileName(Path.GetDirectoryName(mirror)) ?? "";
                // A trailing eight-character suffix is not part of the name.
                int dash = slug.LastIndexOf('-');
                // Example: "pump-line-1a2b3c4d" has its last dash at index 9 and a length of 18,
                // and 18 − 9 = 9, so the slug becomes "pump-line". A dash at index 0 is never
                // stripped.
                if (dash > 0 && slug.Length - dash == 9) slug = slug.Substring(0, dash);

                // Nodes are keyed by their ID string. A node without an ID is stored under "", and
                // when IDs repeat the later node replaces the earlier one.
                var nodesById = new Dictionary<string, JObject>();
                foreach (var n in (root["Nodes"] as JArray ?? new JArray()).OfType<JObject>())
                    nodesById[n["ID"]?.ToString() ?? ""] = n;

                // First pass: one hit for each group with a non-blank nickname. Unnamed groups
                // produce no hit here, though they still count in the smallest-group pass below.
                foreach (var group in (root["Groups"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string nickname = group["Nickname"]?.Value<string>();
                    if (string.IsNullOrWhiteSpace(nickname)) continue;
                    var doors = new List<(string nick, string description)>();
                    // Reading ID with the indexer throws for a group without one, and the outer
                    // catch then ends parsing with the hits gathered so far.
                    foreach (var member in RavenCanvasContracts.GroupMembers(root, group["ID"].ToString()))
                    {
                        // Only member ids that resolve to data nodes are considered; other members
                        // and unknown ids are skipped.
                        if (!nodesById.TryGetValue(member, out var node) || !IsDataNode(node)) continue;
                        string nick = node["Nickname"]?.Value<string>();
                        // Doors are de-duplicated by nickname, so two relays both nicknamed "flow"
                        // count once.
                        if (!string.IsNullOrWhiteSpace(nick) && doors.All(d => d.nick != nick))
                            doors.Add((nick, node["Description"]?.Value<string>() ?? ""));
                    }
                    string description = group["Description"]?.Value<string>() ?? "";
                    // Example: a group with three distinct door nicknames gets the label "⇄ 3".
                    // Haystack is the lowercased text that Requery matches its terms against as
                    // substrings.
                    hits.Add(new GroupHit
                    {
                        DocSlug = slug,
                        DocGuid = docGuid,
                        GroupId = group["ID"]?.Value<string>() ?? "",
                        Nickname = nickname,
                        Doors = doors.Count > 0 ? $"⇄ {doors.Count}" : "",
                        Description = description,
                        Haystack = (nickname + " " + description + " "
                                    + string.Join(" ", doors.Select(d => d.nick + " " + d.description))
                                    + " " + slug).ToLowerInvariant(),
                        MirrorPath = mirror
                    });
                }

                // The smallest named group holding each node.
                var smallestGroup = new Dictionary<string, (string nick, string id, int size)>();
                // All groups take part, named or not, so an unnamed group smaller than a named one
                // becomes a node's home. That node then counts as outside any named group.
                foreach (var group in (root["Groups"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string nick = (group["Nickname"]?.Value<string>() ?? "").Trim();
                    string id = group["ID"]?.Value<string>() ?? "";
                    var members = RavenCanvasContracts.GroupMembers(root, group["ID"].ToString());
                    // The comparison is strict, so on equal sizes the group that appears first in
                    // the mirror stays. Example: a node in groups of 10 and 3 members ends with
                    // the 3-member group.
                    foreach (var member in members)
                        if (!smallestGroup.TryGetValue(member, out var known) || members.Count < known.size)
                            smallestGroup[member] = (nick, id, members.Count);
                }

                // Door-shaped nodes sharing the same SignalOrigin key form a single door hit that
                // lists all their ids.
                var doorsBySignal = new Dictionary<(string, string), List<string>>();
                foreach (var kv in nodesById)
                {
                    if (!DoorShaped(kv.Value)) continue;
                    // Only Item1 of the returned key is read afterwards, as the origin node id.
                    var signal = RavenCanvasContracts.SignalOrigin(kv.Key, nodesById);
                    if (!doorsBySignal.TryGetValue(signal, out var ids)) doorsBySignal[signal] = ids = new List<string>();
                    ids.Add(kv.Key);
                }

                foreach (var kv in doorsBySignal)
                {
                    string origin = kv.Key.Item1;
                    // A signal whose origin is not a node of this mirror produces no hit.
                    if (!nodesById.ContainsKey(origin)) continue;
                    // The door is named after the first node in its group, falling back to
                    // "Signal" when that node has no nickname.
                    string nick = nodesById[kv.Value[0]]["Nickname"]?.ToString() ?? "Signal";
                    // "In a group" means the origin's smallest group has a non-empty nickname.
                    // This decides both the FROM text and the role.
                    bool inGroup = smallestGroup.TryGetValue(origin, out var home) && home.nick.Length > 0;
                    string originNick = (nodesById[origin]["Nickname"]?.Value<string>() ?? "").Trim();
                    // Four cases. Origin nickname present and different from the door's, origin
                    // grouped: "Origin · Group". Same but ungrouped: "Origin". Nickname empty or
                    // equal to the door's, grouped: "Group". Otherwise: "the canvas".
                    string from = originNick.Length > 0 && originNick != nick
                        ? inGroup ? originNick + " · " + home.nick : originNick
                        : inGroup ? home.nick : "the canvas";
                    // These are the distinct named groups that hold the door nodes, found through
                    // each node's smallest group and compared by group id.
                    var serves = new List<(string nick, string groupId)>();
                    foreach (var id in kv.Value)
                        if (smallestGroup.TryGetValue(id, out var served) && served.nick.Length > 0
                            && serves.All(x => x.groupId != served.id))
                            serves.Add((served.nick, served.id));
                    // The role is "exit" when the signal comes out of a named group and "entry"
                    // otherwise. The label reads "→ Name" for one served group and "→ 3 groups"
                    // for three.
                    hits.Add(new GroupHit
                    {
                        Kind = "door",
                        Role = inGroup ? "exit" : "entry",
                        DocSlug = slug,
                        DocGuid = docGuid,
                        Nickname = nick,
                        Doors = serves.Count == 1 ? "→ " + serves[0].nick : serves.Count > 1 ? $"→ {serves.Count} groups" : "",
                        FromText = from,
                        ServesGroups = serves,
                        NodeIds = string.Join(",", kv.Value),
                        OriginId = origin,
                        Haystack = (nick + " " + from + " " + string.Join(" ", serves.Select(x => x.nick))
                                    + " " + slug).ToLowerInvariant(),
                        MirrorPath = mirror
                    });
                }
            }
            catch { }
            return hits;
        }

        // A node's rectangle from the shared canvas contract.
        internal static RectangleF Rect(JObject jn)
        {
            // The mirror's node bounds come from the shared contract and are copied into an Eto
            // rectangle for preview drawing.
            var r = RavenCanvasContracts.NodeBounds(jn);
            return new RectangleF(r.X, r.Y, r.Width, r.Height);
        }

        internal static bool IsDataNode(JObject jn)
        {
            string q = jn["QualifiedName"]?.Value<string>() ?? "";
            // A node is a data node when its QualifiedName ends in ".Data" or contains "Relay",
            // matched case-sensitively. A missing name gives false.
            return q.EndsWith(".Data") || q.Contains("Relay");
        }

        // The live objects of a hit in targetDoc; empty unless every one of
        // them is still on that canvas.
        internal static IGH_DocumentObject[] LiveObjects(GH_Document targetDoc, GroupHit hit)
        {
            // Mirror ids are mapped to live guids through the document's object store. A group hit
            // uses the group guid, and any other kind uses each id parsed from NodeIds.
            var store = RavenObjectStore.For(targetDoc);
            var objects = (hit.Kind == "group"
                    ? new[] { store.GetGroupGuid(hit.GroupId) }
                    : Ints(hit.NodeIds).Select(id => store.GetGuid(id)).ToArray())
                .Select(id => id == null ? null : targetDoc.FindObject(id.Value, false))
                .ToArray();
            // The result is all or nothing. A missing guid, a missing live object, or a NodeIds
            // string that parses to no ids all give an empty array, and UpdateLock then leaves the
            // button disabled.
            return objects.Length > 0 && objects.All(o => o != null)
                ? objects
                : Array.Empty<IGH_DocumentObject>();
        }

        // Shortens a door nickname for the IN/OUT columns.
        internal static string Truncate(string s) =>
            s.Length <= 16 ? s : s.Substring(0, 15) + "…";

        // Node ids from a comma-joined field; unparsable ids are dropped.
        internal static List<int> Ints(string csv) =>
            csv.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
               .Select(t => int.TryParse(t.Trim(), out var v) ? v : -1)
               .Where(v => v >= 0).ToList();

        /// <summary>
        /// Compares identity fields only, never Nickname or Description, so a hit rebuilt for the
        /// same item counts as the current history entry and is not pushed again.
        /// </summary>
        internal static bool HitsEqual(GroupHit a, GroupHit b) =>
            a.Kind == b.Kind && a.DocGuid == b.DocGuid && a.MirrorPath == b.MirrorPath
            && a.GroupId == b.GroupId && a.NodeIds == b.NodeIds && a.OriginId == b.OriginId;

        /// <summary>
        /// A form subclass that also removes the policy handler on Dispose, not only on Closed.
        /// Removing a delegate that is no longer subscribed does nothing, so doing both is
        /// harmless.
        /// </summary>
        private sealed class SearchForm : Form
        {
            internal System.Action<GH_Document> PolicyListener;
            protected override void Dispose(bool disposing)
            {
                if (disposing) CybeBexZonesService.PolicyChanged -= PolicyListener;
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Does nothing without a canvas document and its Rhino document. The index is rebuilt
        /// synchronously each time the window opens.
        /// </summary>
        public static void Show(GH_Canvas canvas)
        {
            var doc = canvas.Document;
            if (doc?.RhinoDocument == null) return;
            var form = Create(canvas, BuildIndex(doc.RhinoDocument));
            // Runs before the window is shown so that typing works in the modeless window on
            // Windows.
            EnableModelessKeyboard(form);
            Rhino.UI.EtoExtensions.Show(form, doc.RhinoDocument);
        }

        /// <summary>
        /// Throws ArgumentException when the canvas has no document. Everything after that is local
        /// state captured by the nested functions and event handlers, so each window has its own
        /// history, list and preview.
        /// </summary>
        internal static Form Create(GH_Canvas canvas, IReadOnlyList<GroupHit> hits)
        {
            var targetDoc = canvas.Document ?? throw new System.ArgumentException("Search requires a canvas document.", nameof(canvas));
            // Used to rank this canvas's hits first, to list only them when the query is empty,
            // and to drop the slug tag from their rows.
            string currentGuid = targetDoc.DocumentID.ToString();
            // The Rhino document's runtime serial; TargetDocFor accepts only Grasshopper documents
            // attached to this same Rhino document.
            uint? ownerSerial = targetDoc.RhinoDocument?.RuntimeSerialNumber;
            // Holds the hits currently listed, index-aligned with the list items, so SelectedIndex
            // maps straight onto it.
            var shown = new List<GroupHit>();
            var history = new List<GroupHit>();
            // −1 means the history is empty; otherwise it points at the entry being shown.
            int historyIndex = -1;
            // Set while code changes the list selection, so SelectedIndexChanged does not call
            // Select again.
            bool updatingList = false;
            // True after a new query until a selection is applied. While it is set, Enter acts on
            // the top list row instead of the item previewed.
            bool pendingSelection = false;
            var form = new SearchForm { Title = "Raven Search", Resizable = false, ShowInTaskbar = false, ClientSize = new Size(BarWidth, 412) };
            var mainRhinoWindow = Rhino.UI.RhinoEtoApp.MainWindowForDocument(targetDoc.RhinoDocument);
            // Example: with a window at X 100 and width 1932, the form's X is 100 + (1932 − 732) /
            // 2 = 700, and its top sits a quarter of the window's height down.
            if (mainRhinoWindow != null)
                form.Location = new Point(mainRhinoWindow.Bounds.X + (mainRhinoWindow.Bounds.Width - BarWidth) / 2, mainRhinoWindow.Bounds.Y + mainRhinoWindow.Bounds.Height / 4);

            var back = new Button { ID = "search-back", Text = "←", Width = 30, ToolTip = "Back (Alt+Left)", Enabled = false };
            var forward = new Button { ID = "search-forward", Text = "→", Width = 30, ToolTip = "Forward (Alt+Right)", Enabled = false };
            var box = new TextBox { ID = "search-query", PlaceholderText = "Search groups and doors…" };
            var list = new ListBox { ID = "search-results", Size = new Size(470, 340) };
            var status = new Label { ID = "search-status", TextColor = Color.FromArgb(100, 100, 106, 255) };
            var preview = new Drawable { ID = "search-preview", Size = new Size(240, 308) };
            var lockButton = new Button { ID = "search-lock", Text = "Lock", Enabled = false };
            // Parallel lists written by BuildPreview and read by Paint: node rectangles in canvas
            // units, whether each is a data node, and wires as pairs of indexes into them.
            var previewRects = new List<RectangleF>();
            var previewIsDoor = new List<bool>();
            var previewWires = new List<(int from, int to)>();
            string previewTitle = "", previewDetail = "";
            var previewDesc = new List<string>();
            var previewEntries = new List<(string nick, string id)>();
            var previewExits = new List<(string nick, string id)>();
            string previewFrom = "", previewFromGroupId = "";
            var previewServes = new List<(string nick, string groupId)>();
            // Filled only while painting, because link positions depend on measured text.
            // MouseDown hit-tests against the last paint.
            var linkRects = new List<(RectangleF rect, string kind, string payload)>();
            GroupHit displayedHit = null;

            var layout = new TableLayout { Padding = new Padding(8), Spacing = new Size(0, 6) };
            var row = new TableLayout { Spacing = new Size(6, 0) };
            row.Rows.Add(new TableRow(back, forward, new TableCell(box, true)));
            layout.Rows.Add(row);
            row = new TableLayout { Spacing = new Size(6, 0) };
            row.Rows.Add(new TableRow(list, new TableLayout { Spacing = new Size(0, 4), Rows = { lockButton, preview } }));
            layout.Rows.Add(row);
            layout.Rows.Add(status);
            form.Content = layout;

            // Resets every preview field first, so a null hit or an unreadable mirror leaves an
            // empty panel and a disabled lock button.
            void BuildPreview(GroupHit hit)
            {
                linkRects.Clear();
                previewRects.Clear(); previewIsDoor.Clear(); previewWires.Clear();
                previewTitle = ""; previewDetail = "";
                previewDesc.Clear(); previewEntries.Clear(); previewExits.Clear();
                previewFrom = ""; previewFromGroupId = ""; previewServes.Clear();
                displayedHit = hit;
                if (hit == null) { preview.Invalidate(); UpdateLock(); return; }
                var json = LoadMirror(hit.MirrorPath);
                if (json == null) { preview.Invalidate(); UpdateLock(); return; }
                var nodesById = new Dictionary<string, JObject>();
                foreach (var n in (json["Nodes"] as JArray ?? new JArray()).OfType<JObject>())
                    nodesById[n["ID"]?.ToString() ?? ""] = n;
                // A reverse adjacency map from each source node id to the ids of the nodes reading
                // it. A source wired into two inputs of one node lists that node twice.
                var outputsOf = new Dictionary<string, List<string>>();
                foreach (var n in nodesById.Values)
                    foreach (var ip in n["Inputs"] as JArray ?? new JArray())
                        foreach (var src in ip?["Connections"] as JArray ?? new JArray())
                        {
                            string s = src?["NodeID"]?.ToString() ?? "";
                            if (!outputsOf.TryGetValue(s, out var l)) outputsOf[s] = l = new List<string>();
                            l.Add(n["ID"]?.ToString() ?? "");
                        }
                // Maps a node id to its index in previewRects and previewIsDoor; it ensures each
                // node is drawn once and lets wires refer to boxes.
                var slot = new Dictionary<string, int>();
                void Add(string id)
                {
                    // Duplicate ids and ids not in the mirror are ignored, so slot, previewRects
                    // and previewIsDoor stay the same length.
                    if (slot.ContainsKey(id) || !nodesById.TryGetValue(id, out var jn)) return;
                    slot[id] = previewRects.Count; previewRects.Add(Rect(jn)); previewIsDoor.Add(IsDataNode(jn));
                }
                // For a door, the origin takes slot 0, then the door nodes follow, then their
                // consumers. Only the consumers are subject to the 40-box cap.
                if (hit.Kind == "door")
                {
                    var ids = hit.NodeIds.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (hit.OriginId.Length > 0) Add(hit.OriginId);
                    foreach (var id in ids) Add(id);
                    // Then the nodes the door feeds, capped at 40 boxes.
                    foreach (var id in ids)
                        if (outputsOf.TryGetValue(id, out var outs))
                            foreach (var o in outs)
                            {
                                // The break leaves only the inner loop, but every later inner loop
                                // breaks at once, so no consumer is added past 40 boxes.
                                if (previewRects.Count >= 40) break;
                                Add(o);
                            }
                    previewTitle = hit.Nickname;
                    // Example: an exit in folder "pump" shows "pump · a group's product".
                    previewDetail = $"{hit.DocSlug} · {(hit.Role == "exit" ? "a group's product" : "an external input")}";
                    previewFrom = hit.FromText;
                    previewServes.AddRange(hit.ServesGroups);
                    // The FROM link targets the smallest group that holds the
                    // origin node.
                    if (hit.OriginId.Length > 0)
                    {
                        // The same smallest-group search ParseMirror performs, with unnamed groups
                        // included and ties kept by the first group; it yields the group id the
                        // FROM link can open.
                        int best = int.MaxValue;
                        foreach (var group in (json["Groups"] as JArray ?? new JArray()).OfType<JObject>())
                        {
                            var members = RavenCanvasContracts.GroupMembers(json, group["ID"].ToString());
                            if (members.Count < best && members.Any(m => m == hit.OriginId))
                            {
                                best = members.Count; previewFromGroupId = group["ID"]?.Value<string>() ?? "";
                            }
                        }
                    }
                }
                else if (hit.Kind == "node")
                {
                    // For a node hit, NodeIds holds one id, which is added as a single box.
                    Add(hit.NodeIds);
                    previewTitle = hit.Nickname;
                    previewDetail = $"{hit.DocSlug} · component";
                    previewDesc.AddRange(WrapText(hit.Description, 46, 3));
                }
                else
                {
                    // The group is looked up again by id in the mirror as it is now, so the
                    // preview reflects the file and not only the indexed hit.
                    var gj = (json["Groups"] as JArray)?.OfType<JObject>()
                             .FirstOrDefault(x => x["ID"]?.Value<string>() == hit.GroupId);
                    if (gj != null)
                    {
                        // Data nodes with a nickname are the group's doors.
                        var doorMembers = new List<(string g, string nick)>();
                        // Every member found among the nodes becomes a box. Nicknamed data members
                        // are collected as doors, using the same test as IsDataNode.
                        foreach (var g in RavenCanvasContracts.GroupMembers(json, gj["ID"].ToString()))
                        {
                            if (!nodesById.TryGetValue(g, out var jn)) continue;
                            Add(g);
                            string q = jn["QualifiedName"]?.Value<string>() ?? "";
                            string nick = jn["Nickname"]?.Value<string>();
                            if ((q.EndsWith(".Data") || q.Contains("Relay")) && !string.IsNullOrWhiteSpace(nick))
                                doorMembers.Add((g, nick));
                        }
                        // An entry is fed from outside the group, an exit feeds outside it.
                        foreach (var (doorId, nick) in doorMembers)
                        {
                            // At this point slot holds exactly the group's members, so a
                            // connection from a node outside slot means the door is fed from
                            // outside.
                            bool ent = (nodesById[doorId]["Inputs"] as JArray ?? new JArray()).OfType<JObject>()
                                .SelectMany(ip => ip["Connections"] as JArray ?? new JArray())
                                .Any(c => !slot.ContainsKey(c?["NodeID"]?.ToString() ?? ""));
                            bool ext = outputsOf.TryGetValue(doorId, out var o) && o.Any(id => !slot.ContainsKey(id));
                            // A door that is both fed from outside and feeds outside is listed
                            // only under IN. Both lists are de-duplicated by nickname.
                            if (ent && previewEntries.All(e => e.nick != nick)) previewEntries.Add((nick, doorId));
                            else if (ext && previewExits.All(e => e.nick != nick)) previewExits.Add((nick, doorId));
                        }
                        previewTitle = gj["Nickname"]?.Value<string>() ?? hit.Nickname;
                        // The node count is the number of members found in the mirror's nodes.
                        previewDetail = $"{hit.DocSlug} · {previewRects.Count} nodes";
                        previewDesc.AddRange(WrapText(gj["Description"]?.Value<string>() ?? "", 46, 3));
                    }
                }
                // Wires only between nodes that made the cap.
                foreach (var (id, toSlot) in slot)
                {
                    // For each drawn node, every connection whose source is also drawn becomes a
                    // wire (source slot, target slot).
                    if (!nodesById.TryGetValue(id, out var jn)) continue;
                    foreach (var ip in jn["Inputs"] as JArray ?? new JArray())
                        foreach (var conn in ip?["Connections"] as JArray ?? new JArray())
                            if (conn?["NodeID"]?.ToString() is string s && slot.TryGetValue(s, out var fs))
                                previewWires.Add((fs, toSlot));
                }
                // Requests a repaint; Paint then lays out the text and scales the boxes, and link
                // areas only exist after that.
                preview.Invalidate();
                UpdateLock();
            }

            // Returns this canvas's own document when both its guid and its Rhino serial match.
            // Otherwise it returns the first open document without an Owner that has the same guid
            // and serial, or null when none does.
            GH_Document TargetDocFor(GroupHit hit)
            {
                if (canvas.Document?.DocumentID.ToString() == hit.DocGuid
                    && canvas.Document.RhinoDocument?.RuntimeSerialNumber == ownerSerial)
                    return canvas.Document;
                // Otherwise an ownerless open document with the same guid on
                // the same Rhino document.
                return Instances.DocumentServer.FirstOrDefault(candidate =>
                    candidate.Owner == null
                    && candidate.DocumentID.ToString() == hit.DocGuid
                    && candidate.RhinoDocument?.RuntimeSerialNumber == ownerSerial);
            }

            // Starts from the disabled default each time, so any early return leaves a plain,
            // disabled "Lock" button.
            void UpdateLock()
            {
                lockButton.Enabled = false;
                lockButton.Text = "Lock";
                lockButton.ToolTip = "Select an item in an open document.";
                if (displayedHit is not { } hit || TargetDocFor(hit) is not { } targetDoc) return;
                var objects = CybeBexSearchBar.LiveObjects(targetDoc, hit);
                if (objects.Length == 0) return;
                // "Owned" means at least one of the objects carries a lock that Owns reports as
                // belonging here.
                bool owned = objects.Any(o => RavenCanvasLockService.LocksFor(targetDoc, o).Any(z => RavenCanvasLockService.Owns(targetDoc, z, o)));
                // Labels of locks held by others, falling back to the lock's Id and then to a
                // fixed text, with duplicates removed.
                var foreignLocks = objects.SelectMany(o => RavenCanvasLockService.LocksFor(targetDoc, o)
                                                                   .Where(z => !RavenCanvasLockService.Owns(targetDoc, z, o)))
                                          .Select(z => z.Label ?? z.Id ?? "another lock")
                                          .Distinct().ToArray();
                // Owned and no other locks gives "Unlock". Owned plus other locks gives "Remove
                // own locks". Only other locks gives "Locked by …", which is disabled. No locks
                // gives "Lock", or "Lock gates (3)" for three objects.
                lockButton.Text = owned
                    ? foreignLocks.Length == 0 ? "Unlock" : "Remove own locks"
                    : foreignLocks.Length > 0
                        ? "Locked by " + foreignLocks[0]
                        : objects.Length > 1 ? $"Lock gates ({objects.Length})" : "Lock";
                lockButton.Enabled = owned || foreignLocks.Length == 0;
                lockButton.ToolTip = foreignLocks.Length > 0
                    ? "Protected by " + string.Join(", ", foreignLocks)
                    : "Protect this item from Raven edits. Computing and referencing outputs remain available.";
            }
            // The state is recomputed before acting. If the button became disabled or changed
            // label since it was drawn, the click is ignored, so the action always matches the
            // label the user clicked.
            lockButton.Click += (_, _) =>
            {
                var clicked = lockButton.Text;
                UpdateLock();
                if (!lockButton.Enabled || lockButton.Text != clicked
                    || displayedHit is not { } hit || TargetDocFor(hit) is not { } targetDoc) return;
                var objects = CybeBexSearchBar.LiveObjects(targetDoc, hit);
                bool owned = objects.Any(o => RavenCanvasLockService.LocksFor(targetDoc, o)
                                                      .Any(z => RavenCanvasLockService.Owns(targetDoc, z, o)));
                // Passing !owned removes this side's locks when any exist and adds locks
                // otherwise. A false result skips the refresh.
                if (!RavenCanvasLockService.SetLocks(targetDoc, objects, !owned)) return;
                UpdateLock();
                canvas.Refresh();
            };
            // Locks may have changed while the panel was in the background.
            form.GotFocus += (_, _) => UpdateLock();

            // A lock edit elsewhere must show here too, not only on the next
            // focus change.
            void OnPolicyChanged(GH_Document changed)
            {
                // Changes to other documents are ignored; documents are compared by guid.
                if (displayedHit?.DocGuid == changed.DocumentID.ToString()) UpdateLock();
            }
            // The handler is stored on the form so Dispose can remove it, and Closed removes it as
            // well.
            CybeBexZonesService.PolicyChanged += OnPolicyChanged;
            form.PolicyListener = OnPolicyChanged;
            form.Closed += (_, _) => CybeBexZonesService.PolicyChanged -= OnPolicyChanged;

            // Draws the header top-down, advancing hy and recording link rectangles as it goes,
            // then fits the node boxes into whatever height remains.
            preview.Paint += (_, pe) =>
            {
                var g = pe.Graphics;
                g.Clear(Color.FromArgb(250, 250, 248, 255));
                // Links are rebuilt on every paint, so stale areas from a previous item never stay
                // clickable.
                linkRects.Clear();
                float hy = 8f;
                if (previewTitle.Length > 0)
                {
                    // The fonts are created and disposed on each paint.
                    using var bold = new Font(SystemFont.Bold, 9f);
                    using var thin = new Font(SystemFont.Default, 7.5f);
                    var link = Color.FromArgb(70, 120, 180, 255);
                    var muted = Color.FromArgb(150, 150, 154, 255);
                    g.DrawText(bold, Color.FromArgb(60, 60, 64, 255), 8, hy, previewTitle);
                    hy += 17;
                    g.DrawText(thin, Color.FromArgb(120, 120, 124, 255), 8, hy, previewDetail);
                    hy += 17;
                    foreach (var ln in previewDesc)
                    {
                        g.DrawText(thin, Color.FromArgb(90, 90, 94, 255), 8, hy, ln);
                        hy += 12;
                    }
                    if (previewDesc.Count > 0) hy += 5;
                    if (previewFrom.Length > 0)
                    {
                        // "FROM" names where a door's signal comes from;
                        // "SERVES" lists the groups it goes to — both linked.
                        g.DrawText(thin, muted, 8, hy, "FROM");
                        hy += 12;
                        // The FROM text is drawn first; its clickable area follows, pointing at
                        // the origin's group when that group is an indexed hit of the same mirror,
                        // and at the origin node otherwise.
                        g.DrawText(thin, link, 14, hy, previewFrom);
                        // The origin's group outranks the origin node as the
                        // link target.
                        if (previewFromGroupId.Length > 0
                            && hits.Any(h => h.Kind == "group" && h.GroupId == previewFromGroupId && h.MirrorPath == displayedHit?.MirrorPath))
                            linkRects.Add((new RectangleF(14, hy, g.MeasureString(thin, previewFrom).Width,
                                           12), "group", previewFromGroupId));
                        else if (displayedHit?.OriginId.Length > 0)
                            linkRects.Add((new RectangleF(14, hy, g.MeasureString(thin, previewFrom).Width,
                                           12), "node", displayedHit.OriginId));
                        hy += 15;
                    }
                    if (previewServes.Count > 0)
                    {
                        g.DrawText(thin, muted, 8, hy, "SERVES");
                        hy += 12;
                        // At most five served groups are shown, each cut to 29 characters plus "…"
                        // when longer than 30. Only entries with a group id become links.
                        foreach (var (nick, gid) in previewServes.Take(5))
                        {
                            var shown = nick.Length > 30 ? nick.Substring(0, 29) + "…" : nick;
                            g.DrawText(thin, link, 14, hy, shown);
                            if (gid.Length > 0)
                                linkRects.Add((new RectangleF(14, hy, g.MeasureString(thin, shown).Width,
                                               12), "group", gid));
                            hy += 12;
                        }
                        // Example: eight served groups show five names and "… 3 more", which is
                        // not a link.
                        if (previewServes.Count > 5)
                        { g.DrawText(thin, muted, 14, hy, $"… {previewServes.Count - 5} more"); hy += 12; }
                        hy += 5;
                    }
                    if (previewEntries.Count > 0 || previewExits.Count > 0)
                    {
                        float eColX = 10, xColX = 126;
                        g.DrawText(thin, muted, eColX, hy, "IN");
                        g.DrawText(thin, muted, xColX, hy, "OUT");
                        hy += 13;
                        // At most six rows are drawn, sized by the longer of the IN and OUT lists.
                        int rows = Math.Min(Math.Max(previewEntries.Count, previewExits.Count), 6);
                        for (int i = 0; i < rows; i++)
                        {
                            // When either list exceeds six, the sixth row becomes a summary
                            // instead. Example: 9 entries and 2 exits draw rows 0 to 4, then "… 4
                            // more" (9 − 5). A list of exactly six shows in full.
                            if (i == 5 && (previewEntries.Count > 6 || previewExits.Count > 6))
                            { g.DrawText(thin, link, eColX, hy, $"… {Math.Max(previewEntries.Count, previewExits.Count) - 5} more"); hy += 12; break; }
                            if (i < previewEntries.Count)
                            {
                                string label = CybeBexSearchBar.Truncate(previewEntries[i].nick);
                                g.DrawText(thin, link, eColX, hy, label);
                                // A signal link carries the door node's id; MouseDown resolves it
                                // to a door hit, or to a node hit when no door matches.
                                linkRects.Add((new RectangleF(eColX, hy, g.MeasureString(thin, label).Width, 12), "signal", previewEntries[i].id));
                            }
                            if (i < previewExits.Count)
                            {
                                string label = CybeBexSearchBar.Truncate(previewExits[i].nick);
                                g.DrawText(thin, link, xColX, hy, label);
                                linkRects.Add((new RectangleF(xColX, hy, g.MeasureString(thin, label).Width, 12), "signal", previewExits[i].id));
                            }
                            hy += 12;
                        }
                        hy += 5;
                    }
                }
                // Without nodes the preview shows only the header text.
                if (previewRects.Count == 0) return;
                // The bounding box of all boxes in canvas units, which the scale and offset below
                // are computed from.
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                foreach (var r in previewRects)
                { minX = Math.Min(minX, r.X); minY = Math.Min(minY, r.Y); maxX = Math.Max(maxX, r.X + r.Width); maxY = Math.Max(maxY, r.Y + r.Height); }
                // Fits the boxes into the width minus 24 and the height below the header minus 12,
                // never enlarging past 1; Math.Max(…, 1) avoids dividing by zero. Example: a
                // 240×308 panel with hy 100 gives 216×196, and a 1000×400 extent gives a scale of
                // min(0.216, 0.49, 1) = 0.216.
                float pw = preview.Size.Width - 24f, ph = preview.Size.Height - hy - 12f, sc = Math.Min(Math.Min(pw / Math.Max(maxX - minX, 1f), ph / Math.Max(maxY - minY, 1f)), 1f);
                // The offsets centre the scaled bounding box inside that area, below the header.
                float ox = 12f + (pw - (maxX - minX) * sc) / 2 - minX * sc, oy = hy + (ph - (maxY - minY) * sc) / 2 - minY * sc;
                // Boxes are kept at least 2 pixels wide and high, so tiny nodes stay visible after
                // scaling.
                RectangleF ToPreview(RectangleF r) => new RectangleF(ox + r.X * sc, oy + r.Y * sc, Math.Max(r.Width * sc, 2), Math.Max(r.Height * sc, 2));
                using var wirePen = new Pen(Color.FromArgb(120, 120, 124, 110), 1.2f);
                foreach (var (a, b) in previewWires)
                {
                    var ra = ToPreview(previewRects[a]); var rb = ToPreview(previewRects[b]);
                    // A wire runs from the middle of the source's right edge to the middle of the
                    // target's left edge.
                    float x0 = ra.X + ra.Width, y0 = ra.Y + ra.Height / 2;
                    float x1 = rb.X, y1 = rb.Y + rb.Height / 2;
                    // The Bezier handles reach half the horizontal gap, but at least 10 pixels, so
                    // wires between boxes at the same x still curve.
                    float hs = Math.Max(Math.Abs(x1 - x0) / 2, 10f);
                    using var path = new GraphicsPath();
                    path.AddBezier(new PointF(x0, y0), new PointF(x0 + hs, y0), new PointF(x1 - hs, y1), new PointF(x1, y1));
                    g.DrawPath(wirePen, path);
                }
                using var edgePen = new Pen(Color.FromArgb(120, 120, 124, 200), 1);
                for (int i = 0; i < previewRects.Count; i++)
                {
                    var r = ToPreview(previewRects[i]);
                    // Data nodes are drawn as pills (radius half their height); other nodes get
                    // corners of at most 3 pixels.
                    float rr = previewIsDoor[i] ? r.Height / 2 : Math.Min(3f, r.Height / 3);
                    using var path = GraphicsPath.GetRoundRect(r, rr);
                    using var br = new SolidBrush(previewIsDoor[i] ? Color.FromArgb(100, 150, 210, 150) : Color.FromArgb(205, 205, 200, 235));
                    g.FillPath(br, path); g.DrawPath(edgePen, path);
                }
            };

            // Selecting a new item discards the forward history.
            void Select(GroupHit hit, bool focus)
            {
                // A null hit, such as an empty list selection, is ignored.
                if (hit == null) return;
                if (historyIndex < 0 || !HitsEqual(history[historyIndex], hit))
                {
                    // Example: history [A, B, C] at index 0 and selecting D gives [A, D] at index
                    // 1. Re-selecting the current item changes nothing.
                    history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                    history.Add(hit);
                    historyIndex = history.Count - 1;
                }
                ApplySelection(hit, focus);
            }

            void ApplySelection(GroupHit hit, bool focus)
            {
                // Clears pendingSelection, so Enter now acts on the item shown.
                pendingSelection = false;
                updatingList = true;
                // When the hit is not in the current list, as with history entries or preview
                // links, IndexOf gives −1 and the list selection is cleared.
                try { list.SelectedIndex = shown.IndexOf(hit); }
                finally { updatingList = false; }
                BuildPreview(hit);
                back.Enabled = historyIndex > 0; forward.Enabled = historyIndex + 1 < history.Count;
                if (focus) Focus(hit);
            }

            void Navigate(int delta)
            {
                // Out-of-range steps do nothing. Moving leaves history unchanged, and the new
                // entry is always focused on the canvas.
                int next = historyIndex + delta;
                if (next < 0 || next >= history.Count) return;
                historyIndex = next;
                ApplySelection(history[next], true);
            }

            // Enter and double-click act on the list selection after a new
            // query, else on the item shown.
            void Activate()
            {
                // Right after a query the top row is taken; otherwise the item already shown is
                // focused again.
                var hit = pendingSelection ? CurrentHit() : displayedHit;
                if (hit == null) return;
                Select(hit, true);
            }

            back.Click += (_, _) => Navigate(-1);
            forward.Click += (_, _) => Navigate(1);
            // Also covers a click on the row that is already selected, which raises no
            // SelectedIndexChanged; HitsEqual keeps history from growing.
            list.MouseUp += (_, e) => { if (e.Buttons == MouseButtons.Primary) Select(CurrentHit(), true); };
            preview.MouseDown += (_, me) =>
            {
                // Only primary clicks over a link recorded by the last paint are handled.
                if (me.Buttons != MouseButtons.Primary) return;
                var context = displayedHit;
                if (context == null) return;
                foreach (var link in linkRects)
                {
                    if (!link.rect.Contains(me.Location)) continue;
                    // Group links open the group hit from the same mirror; node and signal links
                    // look for the door hit whose NodeIds contain the clicked id.
                    var hit = link.kind == "group"
                        ? hits.FirstOrDefault(h => h.Kind == "group" && h.GroupId == link.payload && h.MirrorPath == context.MirrorPath)
                        : hits.FirstOrDefault(h => h.Kind == "door"
                            && h.NodeIds.Split(',').Contains(link.payload) && h.MirrorPath == context.MirrorPath);
                    // Node links, and signal links without a door hit, get a node hit built from
                    // the mirror, named by Nickname, then Name, then the id.
                    if (link.kind == "node" || (link.kind == "signal" && hit == null))
                    {
                        var nodes = LoadMirror(context.MirrorPath)?["Nodes"] as JArray;
                        var node = nodes?.OfType<JObject>().FirstOrDefault(n => n["ID"]?.ToString() == link.payload);
                        hit = node == null ? null : new GroupHit { Kind = "node", DocGuid = context.DocGuid, DocSlug = context.DocSlug,
                            MirrorPath = context.MirrorPath, NodeIds = link.payload,
                            Nickname = node["Nickname"]?.Value<string>() ?? node["Name"]?.Value<string>() ?? link.payload,
                            Description = node["Description"]?.Value<string>() ?? "" };
                    }
                    // The first link containing the point decides; when it resolves to nothing,
                    // the click is dropped without trying the others.
                    if (hit == null) return;
                    Select(hit, true); me.Handled = true; return;
                }
            };
            // Each text change rebuilds the list and marks a pending selection.
            box.TextChanged += (_, _) => Requery();
            box.KeyDown += (_, e) =>
            {
                // Keys pressed with modifiers pass through, so Alt+Left and Alt+Right reach the
                // form handler.
                if (e.Modifiers != Keys.None) return;
                if (e.Key == Keys.Enter)
                {
                    Activate();
                    e.Handled = true;
                }
                // Up and Down move the list selection without leaving the box.
                else if (e.Key == Keys.Up || e.Key == Keys.Down)
                {
                    // Setting SelectedIndex raises SelectedIndexChanged, which selects the row,
                    // previews it and focuses it on the canvas.
                    var n = list.SelectedIndex + (e.Key == Keys.Down ? 1 : -1);
                    if (n >= 0 && n < shown.Count) list.SelectedIndex = n;
                    e.Handled = true;
                }
            };
            // Ignored while code sets the selection during Requery or ApplySelection.
            list.SelectedIndexChanged += (_, _) => { if (!updatingList) Select(CurrentHit(), true); };
            list.MouseDoubleClick += (_, _) => Activate();
            form.KeyDown += (_, e) =>
            {
                // Escape closes the window; Alt with Left or Right steps through history.
                if (e.Key == Keys.Escape) { form.Close(); e.Handled = true; }
                else if (e.Modifiers == Keys.Alt && (e.Key == Keys.Left || e.Key == Keys.Right)) { Navigate(e.Key == Keys.Left ? -1 : 1); e.Handled = true; }
            };
            form.Shown += (_, _) => box.Focus();
            // Closing the canvas closes the panel too.
            EventHandler closeWithCanvas = (_, _) => form.Close();
            // The handler is removed on close, so a canvas that outlives the window keeps no
            // reference to it.
            canvas.Disposed += closeWithCanvas;
            form.Closed += (_, _) => canvas.Disposed -= closeWithCanvas;

            // Every term must match; with no terms only the current canvas is
            // listed.
            void Requery()
            {
                // Example: "Pump  OUT" becomes the terms "pump" and "out"; a hit is listed only
                // when its Haystack contains both as substrings.
                var terms = (box.Text ?? "").Trim().ToLowerInvariant()
                            .Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                shown.Clear();
                // Hits from the current canvas come first, then non-doors before doors, then by
                // slug and nickname, with at most 60 rows.
                shown.AddRange(hits.Where(h => terms.All(t => h.Haystack.Contains(t))
                                               && (terms.Length > 0 || h.DocGuid == currentGuid))
                                   .OrderByDescending(h => h.DocGuid == currentGuid).ThenBy(h => h.Kind == "door" ? 1 : 0)
                                   .ThenBy(h => h.DocSlug).ThenBy(h => h.Nickname).Take(60));
                updatingList = true;
                try
                {
                    list.Items.Clear();
                    foreach (var h in shown)
                    {
                        // Rows from other documents get their slug appended, so items with equal
                        // names in different canvases can be told apart.
                        var tag = h.DocGuid == currentGuid ? "" : "   — " + h.DocSlug;
                        list.Items.Add(new ImageListItem { Text = h.Nickname + "   " + h.Doors + tag,
                                                           Image = KindIcon(h.Kind == "door" ? h.Role : "group") });
                    }
                    // The top row is selected while updatingList is set, so it is highlighted but
                    // not yet previewed or focused.
                    list.SelectedIndex = shown.Count > 0 ? 0 : -1;
                }
                finally { updatingList = false; }
                pendingSelection = true;
                // On the first fill the top hit is previewed without moving the canvas. Later
                // queries keep the current preview until the user acts.
                if (displayedHit == null && shown.Count > 0) Select(shown[0], false);
            }

            // Returns null for no selection or an index outside the shown hits.
            GroupHit CurrentHit() => list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count ? shown[list.SelectedIndex] : null;

            // Focuses the item in its open document; otherwise the panel only
            // previews it and clears the canvas highlight.
            void Focus(GroupHit hit)
            {
                // Focus counts as found only when a target document exists and the focus service
                // reports success for the nodes or the group.
                var doc = TargetDocFor(hit);
                bool found = doc != null && (hit.Kind != "group"
                    ? RavenGhFocusService.FocusNodes(doc, Ints(hit.NodeIds), canvas)
                    : RavenGhFocusService.FocusGroup(doc, hit.GroupId, canvas));
                // The status line stays empty on success; otherwise it says whether the document
                // is not open or the item is gone.
                status.Text = found ? "" : doc == null ? "Preview only · this document is not open." : "Preview only · this item is no longer on the canvas.";
                if (!found && canvas.Document is { } previewDoc)
                {
                    // Clears the highlight on this canvas's document by passing an empty guid set,
                    // then repaints so the cleared highlight is visible.
                    CanvasFocusHighlight.Set(previewDoc, Array.Empty<Guid>(), 8);
                    canvas.Refresh();
                }
            }

            // The initial query fills the list with this canvas's hits and previews the first one.
            Requery();
            return form;
        }

        /// <summary>
        /// Has an effect only on Windows. It reads the Eto handler's native Control by reflection
        /// and passes it to ElementHost.EnableModelessKeyboardInterop, so keyboard input reaches
        /// the modeless WPF window inside the host's WinForms message loop.
        /// </summary>
        internal static void EnableModelessKeyboard(Eto.Forms.Form form)
        {
            if (!Rhino.Runtime.HostUtils.RunningOnWindows) return;
            // Throws when the handler exposes no Control property value.
            var nativeControl = form.Handler.GetType().GetProperty("Control")?.GetValue(form.Handler)
                                ?? throw new System.InvalidOperationException("Search window has no native control.");
            // Type.GetType with throwOnError true throws when the WindowsFormsIntegration assembly
            // cannot be loaded, instead of returning null.
            var elementHost = System.Type.GetType("System.Windows.Forms.Integration.ElementHost, WindowsFormsIntegration", true)!;
            (elementHost.GetMethod("EnableModelessKeyboardInterop") ?? throw new System.MissingMethodException(elementHost.FullName, "EnableModelessKeyboardInterop"))
                .Invoke(null, new[] { nativeControl });
        }
    }
}
