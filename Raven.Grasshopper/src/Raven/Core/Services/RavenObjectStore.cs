using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using CybeBex;

namespace Raven.Core.Services
{
    /// <summary>
    /// Maintains a bidirectional lookup between Grasshopper object GUIDs and integer IDs,
    /// backed by the active GH document's ValueTable so mappings survive file reopens.
    /// 
    /// IDs are assigned per ValueTable table (the ValueTable lives on GH_Document, so each
    /// ValueTable load is implicitly scoped to a specific .gh file). Removed objects keep their
    /// IDs reserved until explicitly cleaned up, preventing ID reuse across sessions.
    /// </summary>
    public class RavenObjectStore
    {
        private const string ValueTableKey            = "raven.ids";
        private const string GroupValueTableKey       = "raven.group.ids";
        private const string PositionsValueTableKey   = "raven.lpos";
        private const string TagsValueTableKey        = "raven.tags";

        private static readonly Dictionary<GH_Document, RavenObjectStore> _instances = new();
        private static readonly object _lock = new();

        private readonly GH_Document _doc;
        private Dictionary<Guid, int> _guidToId = new();
        private Dictionary<int, Guid> _idToGuid = new();
        private int _nextId = 1;
        private bool _loaded;

        // Group GUID <-> short group id mapping for ValueTable-backed GUIDs.
        private Dictionary<Guid, string> _groupGuidToId = new();
        private Dictionary<string, Guid> _groupIdToGuid = new(StringComparer.OrdinalIgnoreCase);
        private int _nextGroupNum = 1;
        private bool _groupsLoaded;

        // Integer ID -> Raven canvas position (PointF = (X, Y)). Persisted in the ValueTable as
        // "<id>=<x>,<y>" entries. The intel data maintains its own canvas positions for the 3D map
        // scene; Raven's positions need their own table so the two never collide.
        private Dictionary<int, PointF> _ravenPositions = new();
        private bool _positionsLoaded;

        // Integer ID -> TAG value (free text). Mirrors the intel data model's TAG marker — operators
        // can tag any CybeBex node with a short label that travels through the intel data and the
        // 3D map scene. Persisted in the ValueTable as "<id>=<tag>" entries.
        private Dictionary<int, string> _tags = new();
        private bool _tagsLoaded;

        // Boundary-participation doors. Grasshopper Openings have no integer IDs, so the door state
        // is persisted by instance GUID as a JSON array. Absence = false; orphaned GUIDs stay
        // reserved until a document-wide cleanup confirms they are gone, matching ID behavior.
        private const string DoorsValueTableKey = "raven.boundary.doors";
        private HashSet<Guid> _boundaryDoors = new();
        private bool _doorsLoaded;

        private void EnsureDoorsLoaded()
        {
            if (_doorsLoaded)
                return;
            // Unlike the other loaders, this read and the JSON parse have no try/catch, so a
            // malformed stored value throws to the caller.
            _boundaryDoors = _doc.ValueTable.ConstainsEntry(DoorsValueTableKey)
                ? JsonConvert.DeserializeObject<HashSet<Guid>>(
                    _doc.ValueTable.GetValue(DoorsValueTableKey, "[]")) ?? new HashSet<Guid>()
                : new HashSet<Guid>();
            _doorsLoaded = true;
        }

        /// <summary>Whether the openings object with this integer ID participates in the regional
        /// boundary. Unknown/never-flagged objects are simply false.</summary>
        public bool IsBoundaryDoor(int id)
        {
            EnsureDoorsLoaded();
            var guid = GetGuid(id);
            // A flag stays stored for the GUID even after the id is unbound, but it is not
            // reachable by id until the GUID is mapped again.
            return guid.HasValue && _boundaryDoors.Contains(guid.Value);
        }

        /// <summary>Flags (or clears) the openings object with this integer ID. No-op for unknown IDs
        /// — only currently registered objects can be flagged.</summary>
        public void SetBoundaryDoor(int id, bool enabled)
        {
            EnsureDoorsLoaded();
            var guid = GetGuid(id);
            if (!guid.HasValue)
                return;
            // The table is rewritten only when the set actually changed, so repeating the same
            // call does not write anything.
            bool changed = enabled ? _boundaryDoors.Add(guid.Value) : _boundaryDoors.Remove(guid.Value);
            if (changed)
                _doc.ValueTable.SetValue(DoorsValueTableKey, JsonConvert.SerializeObject(_boundaryDoors));
        }

        private RavenObjectStore(GH_Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Returns the singleton object store for the given GH document, creating it on first call.
        /// </summary>
        public static RavenObjectStore For(GH_Document doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            // The lock covers only lookup and creation. Calls on a store instance are not
            // synchronized.
            lock (_lock)
            {
                // Instances are keyed by document and never removed from this dictionary. Each
                // document keeps a single store for the life of the process.
                if (_instances.TryGetValue(doc, out var existing))
                    return existing;
                var store = new RavenObjectStore(doc);
                _instances[doc] = store;
                return store;
            }
        }

        /// <summary>Returns the integer ID for the given GUID, assigning one if not yet known.</summary>
        public int GetOrAssignId(Guid guid)
        {
            EnsureLoaded();
            if (_guidToId.TryGetValue(guid, out int existing))
                return existing;

            int id = _nextId++;
            _guidToId[guid] = id;
            _idToGuid[id] = guid;
            // Every assignment rewrites the whole id table in the document.
            Flush();

            CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Assigned ID {id} to {guid}");
            return id;
        }

        /// <summary>Force-binds a specific ID to a GUID, bypassing auto-assignment. Used by deserialization.</summary>
        /// <param name="forceReassignLive">
        /// When <c>true</c>, a live component already holding the requested ID is reassigned a fresh
        /// one instead of making this call fail. Used by ID Specify, where taking the ID is the
        /// operator's explicit intent.
        /// </param>
        public bool MapSpecificId(Guid guid, int id, GH_Document docForValidation, bool forceReassignLive = false)
        {
            EnsureLoaded();

            // EXCEPTION: It is safe to fast-return if the core design mapping is perfectly unchanged.
            if (_guidToId.TryGetValue(guid, out var currentId) && currentId == id)
            {
                return true;
            }

            // Resolve conflict if the requested integer ID is already taken by a DIFFERENT object
            if (_idToGuid.TryGetValue(id, out var existingGuid) && existingGuid != guid)
            {
                // IsLiveObject answers true when a cluster document cannot be read. In that case
                // the holder is kept, or evicted only when forceReassignLive is set.
                if (docForValidation != null && IsLiveObject(docForValidation, existingGuid))
                {
                    // The blocker is alive on the canvas. A collision here is usually a corrupt or
                    // hand-edited file reusing an ID, so let the caller decide: normal loads keep
                    // their first-come-first-served mapping, ID Specify forces the new owner in.
                    if (!forceReassignLive)
                        return false;

                    // Evict the live holder: give it a fresh ID, then hand the requested one over.
                    _idToGuid.Remove(id);
                    // Both directions are dropped before rebinding. Otherwise the evicted GUID
                    // would still point at the id that is being handed over.
                    _guidToId.Remove(existingGuid);

                    int freeId = _nextId;
                    // Starts at _nextId and steps past the id being handed over and past every id
                    // already taken. Example: with id 5 requested, _nextId 5 and 6 already bound,
                    // the evicted object gets 7 and _nextId becomes 8.
                    while (freeId == id || _idToGuid.ContainsKey(freeId))
                    {
                        freeId++;
                    }

                    _guidToId[existingGuid] = freeId;
                    _idToGuid[freeId] = existingGuid;
                    // Moves the counter past the evicted object's new id so the next
                    // auto-assignment cannot collide with it.
                    _nextId = freeId + 1;

                    CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Reassigned live object {existingGuid} to ID {freeId} to free ID {id}");
                }
                else
                {
                    // The blocker is stale: clear it out so the requested ID can be safely reused.
                    _idToGuid.Remove(id);
                    // This branch also runs when docForValidation is null, so without a document
                    // any holder is treated as stale and evicted.
                    _guidToId.Remove(existingGuid);
                }
            }

            // If this GUID currently claims a DIFFERENT ID, clean up the old mapping.
            if (_guidToId.TryGetValue(guid, out var oldId) && oldId != id)
            {
                // A GUID may hold only one id. The old id is released here so the reverse map does
                // not keep a second entry for this GUID.
                _guidToId.Remove(guid);
                _idToGuid.Remove(oldId);
            }

            _guidToId[guid] = id;
            _idToGuid[id] = guid;

            // Keep _nextId ahead of any explicitly-bound IDs so future assignments don't collide.
            if (id >= _nextId)
            {
                // Example: binding id 40 while _nextId is 12 moves _nextId to 41. Ids between 12
                // and 39 are never handed out automatically afterwards.
                _nextId = id + 1;
            }

            Flush();
            return true;
        }

        /// <summary>Returns the integer ID for the given GUID, or null if not known.</summary>
        public int? GetId(Guid guid)
        {
            EnsureLoaded();
            return _guidToId.TryGetValue(guid, out int id) ? id : (int?)null;
        }

        /// <summary>Returns the GUID for the given integer ID, or null if not known.</summary>
        public Guid? GetGuid(int id)
        {
            EnsureLoaded();
            return _idToGuid.TryGetValue(id, out Guid guid) ? guid : (Guid?)null;
        }

        /// <summary>Removes a GUID→ID mapping (call on node removed from canvas).</summary>
        public void RemoveByGuid(Guid guid)
        {
            EnsureLoaded();
            if (_guidToId.TryGetValue(guid, out int id))
            {
                _guidToId.Remove(guid);
                _idToGuid.Remove(id);
                Flush();
            }
        }

        /// <summary>Removes a GUID→ID mapping by integer ID.</summary>
        public void RemoveById(int id)
        {
            EnsureLoaded();
            if (_idToGuid.TryGetValue(id, out Guid guid))
            {
                _idToGuid.Remove(id);
                _guidToId.Remove(guid);
                Flush();
            }
        }

        /// <summary>
        /// Prunes entries whose GUID doesn't correspond to a live object in the document. ID numbers are NOT
        /// reclaimed — IndicatorID 3 stays IndicatorID 3 even after object 2 is deleted, so external data
        /// referencing ID 3 doesn't silently shift to a different object.
        /// </summary>
        public void Cleanup()
        {
            EnsureLoaded();
            if (!TryCollectLiveObjects(_doc, out var live))
                return; // cluster doc unreadable — preserve mappings rather than purge unverified ones
            var stale = _guidToId.Keys.Where(guid => !live.Contains(guid)).ToList();
            if (stale.Count > 0)
            {
                foreach (var guid in stale)
                {
                    if (_guidToId.TryGetValue(guid, out var id))
                    {
                        _guidToId.Remove(guid);
                        _idToGuid.Remove(id);
                    }
                }
                CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Cleanup pruned {stale.Count} stale node mapping(s)");
                Flush();
            }

            // Called after the id map has been pruned. The position and tag cleanups then drop
            // entries whose id no longer maps to any GUID.
            CleanupGroups(live);
            CleanupPositions(live);
            CleanupTags(live);
        }

        // ── Group id storage (ValueTable-backed) ──────────────────────────────────

        /// <summary>Returns the stored group id for a given GUID, or assigns a new one if not present.</summary>
        public string GetOrAssignGroupId(Guid guid)
        {
            EnsureGroupsLoaded();
            // An entry holding a null id is treated as missing and gets a new id.
            if (_groupGuidToId.TryGetValue(guid, out var existing) && existing != null)
                return existing;

            var next = $"g{_nextGroupNum++}";
            // Skips numbers already taken, for example by ids mapped through MapGroupId that
            // pushed ahead of the counter.
            while (_groupIdToGuid.ContainsKey(next))
            {
                next = $"g{_nextGroupNum++}";
            }

            _groupGuidToId[guid] = next;
            _groupIdToGuid[next] = guid;
            FlushGroups();

            CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Assigned group ID {next} to {guid}");
            return next;
        }

        /// <summary>Returns the GUID for the given group id, or null if not known.</summary>
        public Guid? GetGroupGuid(string groupId)
        {
            EnsureGroupsLoaded();
            var normalized = NormalizeGroupId(groupId);
            if (string.IsNullOrEmpty(normalized))
                return null;

            return _groupIdToGuid.TryGetValue(normalized, out var guid) ? guid : (Guid?)null;
        }

        /// <summary>Returns the stored group id for the given GUID, or null if not known.</summary>
        public string GetGroupId(Guid guid)
        {
            EnsureGroupsLoaded();
            return _groupGuidToId.TryGetValue(guid, out var id) ? id : null;
        }

        /// <summary>Best-effort mapping for specific group ids when loading or pasting.</summary>
        public bool MapGroupId(Guid guid, string groupId, GH_Document docForValidation)
        {
            EnsureGroupsLoaded();

            var normalized = NormalizeGroupId(groupId);
            if (string.IsNullOrEmpty(normalized))
                return false;

            if (_groupGuidToId.TryGetValue(guid, out var current)
                && string.Equals(current, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (_groupIdToGuid.TryGetValue(normalized, out var existingGuid) && existingGuid != guid)
            {
                // Unlike MapSpecificId, group ids are never forced. A live holder always wins and
                // the call returns false.
                if (docForValidation != null && IsLiveObject(docForValidation, existingGuid))
                    return false;

                _groupIdToGuid.Remove(normalized);
                _groupGuidToId.Remove(existingGuid);
            }

            if (_groupGuidToId.TryGetValue(guid, out var oldGroupId)
                && !string.Equals(oldGroupId, normalized, StringComparison.OrdinalIgnoreCase))
            {
                _groupIdToGuid.Remove(oldGroupId);
                _groupGuidToId.Remove(guid);
            }

            _groupGuidToId[guid] = normalized;
            _groupIdToGuid[normalized] = guid;

            // Example: mapping "g25" while _nextGroupNum is 4 sets it to 26. An id whose number
            // cannot be parsed leaves the counter unchanged.
            if (TryParseGroupNum(normalized, out int parsedNum) && parsedNum >= _nextGroupNum)
            {
                _nextGroupNum = parsedNum + 1;
            }

            FlushGroups();
            return true;
        }

        /// <summary>Removes a GUID↔group-ID mapping by group id.</summary>
        public void RemoveGroupById(string groupId)
        {
            EnsureGroupsLoaded();
            var normalized = NormalizeGroupId(groupId);
            if (string.IsNullOrEmpty(normalized))
                return;

            if (_groupIdToGuid.TryGetValue(normalized, out var guid))
            {
                _groupIdToGuid.Remove(normalized);
                _groupGuidToId.Remove(guid);
                FlushGroups();
            }
        }

        /// <summary>Removes a GUID↔group-ID mapping by GUID.</summary>
        public void RemoveGroupByGuid(Guid guid)
        {
            EnsureGroupsLoaded();
            if (_groupGuidToId.TryGetValue(guid, out var groupId))
            {
                _groupGuidToId.Remove(guid);
                _groupIdToGuid.Remove(groupId);
                FlushGroups();
            }
        }

        /// <summary>
        /// Assigns or updates the stored Raven canvas position for a given integer ID and writes the
        /// position table back to the document, so that Raven's layout is remembered across .gh re-opens.
        /// </summary>
        public void SetRavenPosition(int id, PointF pos)
        {
            EnsurePositionsLoaded();
            _ravenPositions[id] = pos;
            FlushPositions();
        }

        /// <summary>
        /// Bulk variant of <see cref="SetRavenPosition"/> for the moves-committed path: merges every
        /// position into the in-memory dictionary, then writes the position table once for the
        /// whole batch.
        /// </summary>
        internal void SetRavenPositions(IEnumerable<KeyValuePair<int, PointF>> positions)
        {
            EnsurePositionsLoaded();
            foreach (var kv in positions)
                _ravenPositions[kv.Key] = kv.Value;
            FlushPositions();
        }

        /// <summary>
        /// Returns the stored Raven canvas position for a given integer ID, or <c>null</c> if no
        /// position has been saved yet (freshly placed component, brand-new document, etc.).
        /// </summary>
        public PointF? GetRavenPosition(int id)
        {
            EnsurePositionsLoaded();
            return _ravenPositions.TryGetValue(id, out var pos) ? pos : (PointF?)null;
        }

        /// <summary>Clears any stored position for the given integer ID, typically on component removal.</summary>
        public void ClearRavenPosition(int id)
        {
            EnsurePositionsLoaded();
            if (_ravenPositions.Remove(id))
                FlushPositions();
        }

        /// <summary>
        /// Returns the set of live GUIDs that have a saved Raven canvas position. Used by
        /// <see cref="CybeBex.InstantiateRavenComponent"/> to distinguish "brand-new placement"
        /// (no saved position, push but preserve for now) from "reused placement on an existing
        /// .gh" (position was saved on a prior close, clear now so the canvas starts clean).
        /// </summary>
        public HashSet<Guid> GetRavenPositionedGuids()
        {
            EnsurePositionsLoaded();
            // Loaded explicitly even though EnsurePositionsLoaded already loads it, because this
            // method reads _idToGuid directly. Positions whose id has no GUID are left out.
            EnsureLoaded();
            var set = new HashSet<Guid>();
            foreach (var id in _ravenPositions.Keys)
            {
                if (_idToGuid.TryGetValue(id, out var guid))
                    set.Add(guid);
            }
            return set;
        }

        // ── TAG storage (ValueTable-backed) ─────────────────────────────────────────
        // Mirrors the intel data model's TAG marker: operators tag any CybeBex node with
        // free text and the label travels with the 3D map scene. Stored per integer ID.

        /// <summary>Stores (or replaces) the TAG value for the given integer ID.</summary>
        public void SetTag(int id, string tag)
        {
            EnsureTagsLoaded();
            // A null tag is stored as an entry, not treated as removal.
            _tags[id] = tag;
            FlushTags();
        }

        /// <summary>Returns the stored TAG value for the given integer ID, or <c>null</c> if none.</summary>
        public string GetTag(int id)
        {
            EnsureTagsLoaded();
            return _tags.TryGetValue(id, out var tag) ? tag : null;
        }

        /// <summary>Returns a snapshot of every stored tag keyed by integer ID.</summary>
        public IReadOnlyDictionary<int, string> GetTags()
        {
            EnsureTagsLoaded();
            // Returns a copy, so callers can hold it while tags change.
            return new Dictionary<int, string>(_tags);
        }

        /// <summary>Clears any stored TAG for the given integer ID, typically on component removal.</summary>
        public void ClearTag(int id)
        {
            EnsureTagsLoaded();
            if (_tags.Remove(id))
                FlushTags();
        }

        /// <summary>
        /// Drops every in-memory cache without writing anything, so the next access reloads from
        /// the document's ValueTable. Pending changes are never lost, because every mutation has
        /// already been flushed.
        /// </summary>
        public void InvalidateCaches()
        {
            _loaded = false;
            _guidToId.Clear();
            _idToGuid.Clear();
            _nextId = 1;
            _groupsLoaded = false;
            _groupGuidToId.Clear();
            _groupIdToGuid.Clear();
            _nextGroupNum = 1;
            _positionsLoaded = false;
            _ravenPositions.Clear();
            _tagsLoaded = false;
            _tags.Clear();
            _doorsLoaded = false;
            _boundaryDoors.Clear();
        }

        public void CleanupTags()
        {
            if (TryCollectLiveObjects(_doc, out var live))
                CleanupTags(live);
        }

        private void CleanupTags(HashSet<Guid> live)
        {
            EnsureTagsLoaded();
            var stale = _tags.Keys
                .Where(id => !_idToGuid.ContainsKey(id) || !live.Contains(_idToGuid[id]))
                .ToList();
            if (stale.Count == 0)
                return;
            foreach (var id in stale)
                _tags.Remove(id);
            FlushTags();
            CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Cleaned up {stale.Count} stale tag(s)");
        }

        public void CleanupGroups()
        {
            if (TryCollectLiveObjects(_doc, out var live))
                CleanupGroups(live);
        }

        private void CleanupGroups(HashSet<Guid> live)
        {
            EnsureGroupsLoaded();

            var stale = _groupGuidToId.Keys.Where(guid => !live.Contains(guid)).ToList();
            if (stale.Count == 0)
                return;

            foreach (var guid in stale)
            {
                if (_groupGuidToId.TryGetValue(guid, out var gid))
                {
                    _groupGuidToId.Remove(guid);
                    _groupIdToGuid.Remove(gid);
                }
            }

            CybeBexDiagnostics.WriteLine($"[RavenObjectStore] CleanupGroups pruned {stale.Count} stale group mapping(s)");
            FlushGroups();
        }


        // ── Internals ────────────────────────────────────────────────────────

        /// <summary>
        /// Collects the InstanceGuid of every object in the root document tree into <paramref name="live"/>.
        /// </summary>
        /// <remarks>
        /// Objects inside a GH_Cluster live in the cluster's own nested GH_Document, so of the document's
        /// top-level Objects only the cluster's own outer InstanceGuid is enumerable — every object INSIDE
        /// the nested GH_Document is invisible from the flat Objects list. Components moved into a cluster
        /// would otherwise have their mappings pruned as "stale" (losing their GUIDs and any saved canvas
        /// position), so clusters are descended through recursively, including nested and
        /// grouped-inside-cluster objects. Returns false when the cluster document could not be read —
        /// the caller must then keep mappings instead of purging unverified ones.
        /// </remarks>
        private static bool TryCollectLiveObjects(GH_Document root, out HashSet<Guid> live)
        {
            // Uses a stack, so the walk is depth-first. The visit order does not affect the
            // result.
            live = new HashSet<Guid>();
            var visited = new HashSet<GH_Document>();
            var pending = new Stack<GH_Document>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var doc = pending.Pop();
                // A document already visited is skipped, so a cluster document reached twice is
                // walked only once.
                if (!visited.Add(doc))
                    continue;
                foreach (var obj in doc.Objects)
                {
                    // The cluster's own GUID is added before descending into it, so the cluster
                    // node itself also counts as live.
                    live.Add(obj.InstanceGuid);
                    if (obj is GH_Cluster cluster)
                    {
                        GH_Document ownedDocument;
                        try
                        {
                            ownedDocument = cluster.Document(null);
                        }
                        catch
                        {
                            // Stops the whole walk on the first cluster whose document cannot be
                            // read. The partial set is not usable, because objects inside that
                            // cluster would look stale.
                            return false;
                        }
                        if (ownedDocument == null)
                            return false;
                        pending.Push(ownedDocument);
                    }
                }
            }
            return true;
        }

        /// <summary>One-off liveness probe; cluster docs unreadable counts as live (the safe verdict).</summary>
        private static bool IsLiveObject(GH_Document doc, Guid guid)
            => !TryCollectLiveObjects(doc, out var live) || live.Contains(guid);

        /// <summary>
        /// Lazily loads the GUID to id map once. Errors are reported rather than thrown, leaving an
        /// empty map.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading, so a failed read or bad JSON is not retried on every call. The
            // store then stays empty until InvalidateCaches.
            _loaded = true;

            string json = null;
            try
            {
                json = _doc.ValueTable.GetValue(ValueTableKey, (string)null);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to read ValueTable: {ex.Message}", RavenLogLevel.Error);
            }

            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                var raw = JsonConvert.DeserializeObject<Dictionary<string, int>>(json);
                if (raw == null) return;

                foreach (var kv in raw)
                {
                    if (Guid.TryParse(kv.Key, out var guid))
                    {
                        _guidToId[guid] = kv.Value;
                        // If two GUIDs in the JSON share the same id, the later one wins in this
                        // map, while both stay in _guidToId.
                        _idToGuid[kv.Value] = guid;
                    }
                }

                if (_idToGuid.Count > 0)
                    _nextId = _idToGuid.Keys.Max() + 1;

                CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Loaded {_guidToId.Count} mapping(s), nextId={_nextId}");
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to deserialize mappings: {ex.Message}", RavenLogLevel.Error);
            }
        }

        private void EnsureGroupsLoaded()
        {
            // The group, position and tag loaders all load the id map first. The position and tag
            // cleanups also read _idToGuid.
            EnsureLoaded();
            if (_groupsLoaded)
                return;

            _groupsLoaded = true;

            string json = null;
            try
            {
                json = _doc.ValueTable.GetValue(GroupValueTableKey, (string)null);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to read group ValueTable: {ex.Message}", RavenLogLevel.Error);
            }

            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                var raw = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (raw == null)
                    return;

                foreach (var kv in raw)
                {
                    if (Guid.TryParse(kv.Key, out var guid))
                    {
                        var normalizedGroupId = NormalizeGroupId(kv.Value);
                        if (string.IsNullOrEmpty(normalizedGroupId))
                            continue;

                        _groupGuidToId[guid] = normalizedGroupId;
                        _groupIdToGuid[normalizedGroupId] = guid;

                        // Example: loading "g3" and "g10" sets _nextGroupNum to 11, whatever order
                        // they appear in.
                        if (TryParseGroupNum(normalizedGroupId, out int parsedNum) && parsedNum >= _nextGroupNum)
                        {
                            _nextGroupNum = parsedNum + 1;
                        }
                    }
                }

                CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Loaded {_groupGuidToId.Count} group mapping(s), nextGroupNum={_nextGroupNum}");
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to deserialize group mappings: {ex.Message}", RavenLogLevel.Error);
            }
        }

        /// <summary>
        /// Writes the whole map as a JSON object from GUID string to id. Failures are reported and
        /// the in-memory state is kept.
        /// </summary>
        private void Flush()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_guidToId.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value));
                _doc.ValueTable.SetValue(ValueTableKey, json);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to flush to ValueTable: {ex.Message}", RavenLogLevel.Error);
            }
        }

        private void FlushGroups()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_groupGuidToId.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value));
                _doc.ValueTable.SetValue(GroupValueTableKey, json);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to flush groups to ValueTable: {ex.Message}", RavenLogLevel.Error);
            }
        }

        private void EnsurePositionsLoaded()
        {
            EnsureLoaded();
            if (_positionsLoaded)
                return;

            _positionsLoaded = true;

            string json = null;
            try
            {
                json = _doc.ValueTable.GetValue(PositionsValueTableKey, (string)null);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to read positions ValueTable: {ex.Message}", RavenLogLevel.Error);
            }

            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                var raw = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (raw == null)
                    return;

                foreach (var kv in raw)
                {
                    if (!int.TryParse(kv.Key, out var id))
                        continue;

                    // Each value must be exactly "x,y". Entries that do not have exactly two
                    // parts, or that do not parse with invariant culture, are skipped silently.
                    var parts = kv.Value.Split(',');
                    if (parts.Length != 2)
                        continue;

                    if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                        && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    {
                        _ravenPositions[id] = new PointF(x, y);
                    }
                }

                CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Loaded {_ravenPositions.Count} Raven-position(s)");
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to deserialize positions: {ex.Message}", RavenLogLevel.Error);
            }
        }

        private void FlushPositions()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_ravenPositions.ToDictionary(
                    kv => kv.Key.ToString(),
                    kv => string.Format(CultureInfo.InvariantCulture, "{0},{1}", kv.Value.X, kv.Value.Y)));
                _doc.ValueTable.SetValue(PositionsValueTableKey, json);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to flush positions to ValueTable: {ex.Message}", RavenLogLevel.Error);
            }
        }

        private void EnsureTagsLoaded()
        {
            EnsureLoaded();
            if (_tagsLoaded)
                return;

            _tagsLoaded = true;

            string json = null;
            try
            {
                json = _doc.ValueTable.GetValue(TagsValueTableKey, (string)null);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to read tags ValueTable: {ex.Message}", RavenLogLevel.Error);
            }

            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                var raw = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (raw == null)
                    return;

                foreach (var kv in raw)
                {
                    if (int.TryParse(kv.Key, out var id))
                        _tags[id] = kv.Value;
                }

                CybeBexDiagnostics.WriteLine($"[RavenObjectStore] Loaded {_tags.Count} tag(s)");
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to deserialize tags: {ex.Message}", RavenLogLevel.Error);
            }
        }

        private void FlushTags()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_tags.ToDictionary(
                    kv => kv.Key.ToString(),
                    kv => kv.Value));
                _doc.ValueTable.SetValue(TagsValueTableKey, json);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("object_store_error", $"[RavenObjectStore] Failed to flush tags to ValueTable: {ex.Message}", RavenLogLevel.Error);
            }
        }

        private void CleanupPositions(HashSet<Guid> live)
        {
            EnsurePositionsLoaded();

            // Uses the same rule as the tag cleanup: an id that is unmapped or not live loses its
            // saved position.
            var stale = _ravenPositions.Keys
                .Where(id => !_idToGuid.ContainsKey(id) || !live.Contains(_idToGuid[id]))
                .ToList();
            if (stale.Count == 0)
                return;

            foreach (var id in stale)
                _ravenPositions.Remove(id);

            CybeBexDiagnostics.WriteLine($"[RavenObjectStore] CleanupPositions pruned {stale.Count} stale position(s)");
            FlushPositions();
        }

        /// <summary>
        /// Extracts the numeric part of a group id, used to keep _nextGroupNum ahead of known ids.
        /// </summary>
        private static bool TryParseGroupNum(string groupId, out int num)
        {
            num = 0;
            if (string.IsNullOrWhiteSpace(groupId))
                return false;

            // Strips every leading 'g' or 'G' and then reads the digits up to the first non-digit.
            // For example "g12x" gives 12 and "gg7" gives 7. Zero and ids with no digits return
            // false, so they never move the group counter.
            var digits = new string(groupId.TrimStart('g', 'G').TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out num) && num > 0;
        }

        /// <summary>
        /// Blank or null input gives an empty string. Callers treat that as "no id".
        /// </summary>
        public static string NormalizeGroupId(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                return string.Empty;

            var trimmed = groupId.Trim();
            if (trimmed.Length == 0)
                return string.Empty;

            if (trimmed.StartsWith("g", StringComparison.OrdinalIgnoreCase))
            {
                // Strip the leading 'g', preserving the rest as-is.
                var tail = trimmed.Substring(1);
                // Lowercases the whole id, so "G12" and "g12" end up as the same key. The reverse
                // dictionary already compares ignoring case; lowercasing also makes the stored
                // JSON values match.
                return ("g" + tail).ToLowerInvariant();
            }

            // Legacy ids were stored as numbers first (e.g. "123123"), and the
            // RavenAttributes.Group property getter persisted them with a "g" prefix on every
            // canvas render. Prepend "g" so those legacy ids parse and normalize cleanly.
            return ("g" + trimmed).ToLowerInvariant();
        }
    }
}
