using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Grasshopper.Kernel;

namespace Raven.Core.Services
{
    /// <summary>
    /// Per-document store that owns Raven's stable short-ID mappings for every
    /// GH_DocumentObject.
    ///
    /// IDs are scoped to a single GH_Document and persist across saves via the
    /// document's ValueTable (serialized as JSON). Two documents may both have
    /// id=5 without conflict because each document's store is independent.
    ///
    /// Instances are looked up via For(doc) and cached for the lifetime of the
    /// document — disposing a GH_Document does not currently evict its store
    /// entry (avoid attaching to docs you don't want to keep alive in this map).
    /// </summary>
    public class RavenObjectStore
    {
        private const string ValueTableKey = "raven.ids";
        private const string GroupValueTableKey = "raven.group.ids";
        private const string PositionsValueTableKey = "raven.lpos";
        private const string TagsValueTableKey = "raven.tags";

        /// <summary>
        /// Documents are keyed by reference and never evicted, so each store keeps its document
        /// alive for the whole process.
        /// </summary>
        private static readonly Dictionary<GH_Document, RavenObjectStore> _instances
            = new Dictionary<GH_Document, RavenObjectStore>();
        private static readonly object _lock = new object();

        private readonly GH_Document _doc;
        private bool _loaded = false;
        private bool _groupsLoaded = false;
        private bool _positionsLoaded = false;
        private bool _tagsLoaded = false;

        private Dictionary<Guid, int> _guidToId = new Dictionary<Guid, int>();
        private Dictionary<int, Guid> _idToGuid = new Dictionary<int, Guid>();
        private int _nextId = 1;

        // Group-id scheme uses string IDs of the form "g<N>".
        // Lookups are case-insensitive when callers pass alternate casing, but we always
        // store and return the canonical lowercase form produced by NormalizeGroupId.
        private Dictionary<Guid, string> _groupGuidToId = new Dictionary<Guid, string>();
        private Dictionary<string, Guid> _groupIdToGuid = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        private int _nextGroupNum = 1;

        // Raven-position store: object id → requested canvas position.
        // Persisted under PositionsValueTableKey.
        private Dictionary<int, PointF> _ravenPositions = new Dictionary<int, PointF>();

        // Tag store: object id → free-form annotation. Persisted under TagsValueTableKey.
        private Dictionary<int, string> _tags = new Dictionary<int, string>();

        private RavenObjectStore(GH_Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        // ------------------------------------------------------------------ //
        //  Per-document singleton lookup                                      //
        // ------------------------------------------------------------------ //

        public static RavenObjectStore For(GH_Document doc)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            lock (_lock)
            {
                // Only lookup and creation are locked; the instance methods take no lock, so they
                // are not safe to call from more than one thread on the same store.
                if (_instances.TryGetValue(doc, out var existing))
                    return existing;

                var store = new RavenObjectStore(doc);
                _instances[doc] = store;
                return store;
            }
        }

        // ------------------------------------------------------------------ //
        //  Core API                                                           //
        // ------------------------------------------------------------------ //

        /// <summary>Returns the stable ID for a GUID, assigning a new one if needed.</summary>
        public int GetOrAssignId(Guid guid)
        {
            EnsureLoaded();
            if (_guidToId.TryGetValue(guid, out int existing))
                return existing;

            // Ids only grow during a session, so a removed id is not handed out again before a
            // reload; after a reload the next id is the largest loaded id plus one.
            int newId = _nextId++;
            _guidToId[guid] = newId;
            _idToGuid[newId] = guid;
            // Each new id writes the whole map back into the ValueTable, so assigning n objects
            // costs n full writes.
            Flush();
            Log.Debug($"[RavenObjectStore] Assigned ID {newId} to {guid}");
            return newId;
        }

        /// <summary>
        /// Explicitly map a GUID to a specific stable id. Updates nextId so
        /// subsequent unspecified creates don't collide. Returns false if the id is already
        /// bound to a different GUID that still exists in <paramref name="docForValidation"/>.
        ///
        /// Pass <paramref name="forceReassignLive"/> = true to take the id even when its current
        /// owner still exists in the document. In that mode the existing owner is moved to the
        /// next free id and the requested id is bound to <paramref name="guid"/>.
        /// </summary>
        /// <param name="docForValidation">
        /// Optional document used to check whether the current owner of a conflicting id is
        /// still present. When it is null, or the existing GUID cannot be found in it, the
        /// existing entry is treated as stale and quietly replaced.
        /// </param>
        public bool MapSpecificId(Guid guid, int id, GH_Document docForValidation, bool forceReassignLive = false)
        {
            EnsureLoaded();

            // Mapping a GUID to the id it already holds leaves everything unchanged and does not
            // write.
            if (_guidToId.TryGetValue(guid, out int currentId) && currentId == id)
                return true;

            if (_idToGuid.TryGetValue(id, out Guid existingGuid) && existingGuid != guid)
            {
                // The current owner counts as live only when a validation document is given and
                // that document still holds the owner; otherwise the owner is dropped without
                // asking.
                if (docForValidation != null && docForValidation.FindObject(existingGuid, true) != null)
                {
                    if (!forceReassignLive)
                        return false;
                    // Bump the conflicting live node to the next free id and overwrite this slot.
                    _idToGuid.Remove(id);
                    _guidToId.Remove(existingGuid);
                    int newId = _nextId;
                    while (newId == id || _idToGuid.ContainsKey(newId)) newId++;
                    _guidToId[existingGuid] = newId;
                    _idToGuid[newId] = existingGuid;
                    _nextId = newId + 1;
                    Log.Debug($"[RavenObjectStore] Reassigned live object {existingGuid} to ID {newId} to free ID {id}");
                }
                else
                {
                    _idToGuid.Remove(id);
                    _guidToId.Remove(existingGuid);
                }
            }

            // The GUID's old id is freed so that each GUID keeps a single id and both maps stay
            // inverse to each other.
            if (_guidToId.TryGetValue(guid, out int oldId) && oldId != id)
            {
                _guidToId.Remove(guid);
                _idToGuid.Remove(oldId);
            }

            _guidToId[guid] = id;
            _idToGuid[id] = guid;
            // Raising _nextId past a caller-chosen id stops GetOrAssignId from handing that id out
            // again; mapping id 10 when _nextId is 3 makes the next automatic id 11.
            if (id >= _nextId)
                _nextId = id + 1;
            Flush();
            return true;
        }

        /// <summary>Gets the stable ID for a GUID, or null if not yet assigned.</summary>
        public int? GetId(Guid guid)
        {
            EnsureLoaded();
            return _guidToId.TryGetValue(guid, out int id) ? id : (int?)null;
        }

        /// <summary>Gets the GUID for a stable ID, or null if not found.</summary>
        public Guid? GetGuid(int id)
        {
            EnsureLoaded();
            return _idToGuid.TryGetValue(id, out Guid guid) ? guid : (Guid?)null;
        }

        /// <summary>Removes an object's ID mapping by GUID. Call when an object is removed.</summary>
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

        /// <summary>Removes an object's ID mapping by short ID.</summary>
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

        /// <summary>Cleans up IDs for objects that no longer exist in the document.</summary>
        public void Cleanup()
        {
            EnsureLoaded();
            var staleIds = new List<Guid>();
            foreach (var kv in _guidToId)
            {
                // FindObject is called with true, so objects inside nested documents also count as
                // present and keep their ids.
                if (_doc.FindObject(kv.Key, true) == null)
                    staleIds.Add(kv.Key);
            }

            if (staleIds.Count > 0)
            {
                // The stale list is filled first and removed afterwards because a Dictionary
                // cannot be changed while it is being enumerated.
                foreach (var guid in staleIds)
                {
                    if (_guidToId.TryGetValue(guid, out int id))
                    {
                        _guidToId.Remove(guid);
                        _idToGuid.Remove(id);
                    }
                }
                Log.Debug($"[RavenObjectStore] Cleanup pruned {staleIds.Count} stale node mapping(s)");
                Flush();
            }

            // Group mappings live for the lifetime of their corresponding GH_Group; prune ones
            // whose group is no longer in the document, mirroring node cleanup behavior.
            CleanupGroups();
            // Positions are pruned after the id cleanup so that entries whose ids were just
            // removed count as stale; tags are not pruned here and need CleanupTags.
            CleanupPositions();
        }

        // ------------------------------------------------------------------ //
        //  Group ID helpers                                                   //
        //  Group IDs are stored as lowercase "g<N>" strings (e.g. "g1", "g2") //
        // ------------------------------------------------------------------ //

        /// <summary>Returns canonical group id "g<N>" for a group GUID; assigns one if unseen.</summary>
        public string GetOrAssignGroupId(Guid guid)
        {
            EnsureGroupsLoaded();
            if (_groupGuidToId.TryGetValue(guid, out string existing))
                return existing;

            string newId = $"g{_nextGroupNum++}";
            // The loop skips numbers already taken, for example by a caller-supplied "g7" loaded
            // before _nextGroupNum reached 7.
            while (_groupIdToGuid.ContainsKey(newId))
                newId = $"g{_nextGroupNum++}";
            _groupGuidToId[guid] = newId;
            _groupIdToGuid[newId] = guid;
            FlushGroups();
            Log.Debug($"[RavenObjectStore] Assigned group ID {newId} to {guid}");
            return newId;
        }

        /// <summary>Resolve a group id to its GUID. Case-insensitive on lookup.</summary>
        public Guid? GetGroupGuid(string groupId)
        {
            EnsureGroupsLoaded();
            // Lookups accept "G3", " g3 " or "3", and all of them resolve to "g3".
            string normalized = NormalizeGroupId(groupId);
            if (string.IsNullOrEmpty(normalized))
                return null;
            return _groupIdToGuid.TryGetValue(normalized, out Guid guid) ? guid : (Guid?)null;
        }

        /// <summary>Resolve a group GUID to its canonical group id, or null if unmapped.</summary>
        public string GetGroupId(Guid guid)
        {
            EnsureGroupsLoaded();
            return _groupGuidToId.TryGetValue(guid, out string id) ? id : null;
        }

        /// <summary>
        /// Bind a specific id to a group GUID (used when the caller supplies one).
        /// Returns false if the id is already taken by a group that still exists in the document.
        /// </summary>
        public bool MapGroupId(Guid guid, string groupId, GH_Document docForValidation)
        {
            EnsureGroupsLoaded();
            string normalized = NormalizeGroupId(groupId);
            if (string.IsNullOrEmpty(normalized))
                return false;

            // This check and the ones below compare without regard to case, in line with the
            // case-insensitive dictionary.
            if (_groupGuidToId.TryGetValue(guid, out string current) &&
                string.Equals(current, normalized, StringComparison.OrdinalIgnoreCase))
                return true;

            if (_groupIdToGuid.TryGetValue(normalized, out Guid existingGuid) && existingGuid != guid)
            {
                // Unlike MapSpecificId, there is no forced option: a live owner always keeps its
                // group id.
                if (docForValidation != null && docForValidation.FindObject(existingGuid, true) != null)
                    return false;
                _groupIdToGuid.Remove(normalized);
                _groupGuidToId.Remove(existingGuid);
            }

            if (_groupGuidToId.TryGetValue(guid, out current) &&
                !string.Equals(current, normalized, StringComparison.OrdinalIgnoreCase))
            {
                _groupIdToGuid.Remove(current);
                _groupGuidToId.Remove(guid);
            }

            _groupGuidToId[guid] = normalized;
            _groupIdToGuid[normalized] = guid;
            // Keep nextGroupNum monotonic so future auto-assigned ids never collide with caller-supplied ones
            if (TryParseGroupNum(normalized, out int requestedNum) && requestedNum >= _nextGroupNum)
                _nextGroupNum = requestedNum + 1;
            FlushGroups();
            return true;
        }

        /// <summary>Remove a group mapping by its group id.</summary>
        public void RemoveGroupById(string groupId)
        {
            EnsureGroupsLoaded();
            string normalized = NormalizeGroupId(groupId);
            if (string.IsNullOrEmpty(normalized))
                return;
            if (_groupIdToGuid.TryGetValue(normalized, out Guid guid))
            {
                _groupIdToGuid.Remove(normalized);
                _groupGuidToId.Remove(guid);
                FlushGroups();
            }
        }

        /// <summary>Remove a group mapping by its guid.</summary>
        public void RemoveGroupByGuid(Guid guid)
        {
            EnsureGroupsLoaded();
            if (_groupGuidToId.TryGetValue(guid, out string groupId))
            {
                _groupGuidToId.Remove(guid);
                _groupIdToGuid.Remove(groupId);
                FlushGroups();
            }
        }

        // ------------------------------------------------------------------ //
        //  Raven-position + tag APIs                                           //
        // ------------------------------------------------------------------ //

        // Per-document registry of requested canvas positions by object id.
        // Persistence: ValueTable on the GH document, alongside the id/group mappings.
        public void SetRavenPosition(int id, PointF pos)
        {
            EnsurePositionsLoaded();
            _ravenPositions[id] = pos;
            FlushPositions();
        }

        public PointF? GetRavenPosition(int id)
        {
            EnsurePositionsLoaded();
            return _ravenPositions.TryGetValue(id, out var p) ? p : (PointF?)null;
        }

        public void ClearRavenPosition(int id)
        {
            EnsurePositionsLoaded();
            if (_ravenPositions.Remove(id))
                FlushPositions();
        }

        public HashSet<Guid> GetRavenPositionedGuids()
        {
            EnsurePositionsLoaded();
            // The ids are loaded as well because positions are keyed by short id and are turned
            // into GUIDs through _idToGuid.
            EnsureLoaded();
            var set = new HashSet<Guid>();
            foreach (var id in _ravenPositions.Keys)
                if (_idToGuid.TryGetValue(id, out var g)) set.Add(g);
            return set;
        }

        // Tag API.
        public void SetTag(int id, string tag)
        {
            EnsureTagsLoaded();
            _tags[id] = tag;
            FlushTags();
        }

        public string GetTag(int id)
        {
            EnsureTagsLoaded();
            return _tags.TryGetValue(id, out var t) ? t : null;
        }

        public void ClearTag(int id)
        {
            EnsureTagsLoaded();
            if (_tags.Remove(id))
                FlushTags();
        }

        /// <summary>
        /// Drop any cached in-memory state so the next read re-loads from the document's
        /// ValueTable.
        /// </summary>
        public void InvalidateCaches()
        {
            // Counters go back to 1, but EnsureLoaded recomputes them from the stored data, so ids
            // that were persisted are not reused.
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
        }

        // ------------------------------------------------------------------ //
        //  Persistence                                                        //
        // ------------------------------------------------------------------ //

        public void CleanupTags()
        {
            EnsureTagsLoaded();
            var stale = new List<int>();
            foreach (var kv in _tags)
            {
                // A tag is stale when its id has lost its GUID or when the object is gone, so
                // RemoveById also leaves its tags to be removed here.
                if (!_idToGuid.ContainsKey(kv.Key) || _doc.FindObject(_idToGuid[kv.Key], true) == null)
                    stale.Add(kv.Key);
            }
            if (stale.Count == 0) return;
            foreach (var id in stale) _tags.Remove(id);
            FlushTags();
            Log.Debug($"[RavenObjectStore] Cleaned up {stale.Count} stale tag(s)");
        }

        /// <summary>Drop group entries whose underlying GH_Group is gone from the document.</summary>
        public void CleanupGroups()
        {
            EnsureGroupsLoaded();
            var staleGuids = new List<Guid>();
            foreach (var kv in _groupGuidToId)
            {
                if (_doc.FindObject(kv.Key, true) == null)
                    staleGuids.Add(kv.Key);
            }
            if (staleGuids.Count == 0)
                return;
            foreach (var guid in staleGuids)
            {
                if (_groupGuidToId.TryGetValue(guid, out string groupId))
                {
                    _groupGuidToId.Remove(guid);
                    _groupIdToGuid.Remove(groupId);
                }
            }
            Log.Debug($"[RavenObjectStore] CleanupGroups pruned {staleGuids.Count} stale group mapping(s)");
            FlushGroups();
        }

        private void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before reading, so a read or parse failure is not retried; the store
            // then runs empty, and the next Flush overwrites the stored map with that empty map.
            _loaded = true;

            string json = null;
            try
            {
                json = _doc.ValueTable.GetValue(ValueTableKey, null);
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to read ValueTable: " + ex.Message);
            }

            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                var map = JsonConvert.DeserializeObject<Dictionary<string, int>>(json);
                if (map == null) return;
                foreach (var kv in map)
                {
                    if (Guid.TryParse(kv.Key, out Guid guid))
                    {
                        _guidToId[guid] = kv.Value;
                        // If two GUIDs carry the same id in the stored JSON, the later one wins in
                        // _idToGuid while both stay in _guidToId.
                        _idToGuid[kv.Value] = guid;
                    }
                }
                if (_idToGuid.Count > 0)
                    _nextId = _idToGuid.Keys.Max() + 1;

                Log.Debug($"[RavenObjectStore] Loaded {_guidToId.Count} mapping(s), nextId={_nextId}");
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to deserialize mappings: " + ex.Message);
            }
        }

        private void EnsureGroupsLoaded()
        {
            // Group, position and tag loading each load the object ids first so that cleanups
            // which compare against _idToGuid see the full map.
            EnsureLoaded();
            if (_groupsLoaded) return;
            _groupsLoaded = true;

            string json = null;
            try
            {
                json = _doc.ValueTable.GetValue(GroupValueTableKey, null);
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to read group ValueTable: " + ex.Message);
            }

            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                // Persisted shape: { "<guid>": "g<N>" }  (string-keyed JSON object)
                var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (map == null) return;
                foreach (var kv in map)
                {
                    if (Guid.TryParse(kv.Key, out Guid guid))
                    {
                        string normalized = NormalizeGroupId(kv.Value);
                        if (!string.IsNullOrEmpty(normalized))
                        {
                            _groupGuidToId[guid] = normalized;
                            _groupIdToGuid[normalized] = guid;
                            // The counter tracks the largest stored number; with "g2" and "g9"
                            // stored, the next automatic id is "g10".
                            if (TryParseGroupNum(normalized, out int num) && num >= _nextGroupNum)
                                _nextGroupNum = num + 1;
                        }
                    }
                }
                Log.Debug($"[RavenObjectStore] Loaded {_groupGuidToId.Count} group mapping(s), nextGroupNum={_nextGroupNum}");
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to deserialize group mappings: " + ex.Message);
            }
        }

        private void Flush()
        {
            try
            {
                var serializable = new Dictionary<string, int>();
                foreach (var kv in _guidToId)
                    serializable[kv.Key.ToString()] = kv.Value;

                string json = JsonConvert.SerializeObject(serializable);
                _doc.ValueTable.SetValue(ValueTableKey, json);
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to flush to ValueTable: " + ex.Message);
            }
        }

        private void FlushGroups()
        {
            try
            {
                var serializable = new Dictionary<string, string>();
                foreach (var kv in _groupGuidToId)
                    serializable[kv.Key.ToString()] = kv.Value;

                string json = JsonConvert.SerializeObject(serializable);
                _doc.ValueTable.SetValue(GroupValueTableKey, json);
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to flush groups to ValueTable: " + ex.Message);
            }
        }

        private void EnsurePositionsLoaded()
        {
            EnsureLoaded();
            if (_positionsLoaded) return;
            _positionsLoaded = true;

            string json = null;
            try { json = _doc.ValueTable.GetValue(PositionsValueTableKey, null); }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to read positions ValueTable: " + ex.Message);
            }
            if (string.IsNullOrEmpty(json)) return;

            try
            {
                // shape: { "<id>": "x,y" }
                var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (map == null) return;
                foreach (var kv in map)
                {
                    if (!int.TryParse(kv.Key, out int id)) continue;
                    // A value is read as exactly "x,y" in invariant culture; any other shape drops
                    // that entry and keeps the rest.
                    var parts = kv.Value.Split(',');
                    if (parts.Length != 2) continue;
                    if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                        float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    {
                        _ravenPositions[id] = new PointF(x, y);
                    }
                }
                Log.Debug($"[RavenObjectStore] Loaded {_ravenPositions.Count} Raven-position(s)");
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to deserialize positions: " + ex.Message);
            }
        }

        private void FlushPositions()
        {
            try
            {
                var serializable = new Dictionary<string, string>();
                foreach (var kv in _ravenPositions)
                    serializable[kv.Key.ToString()] = string.Format("{0},{1}",
                        kv.Value.X.ToString(CultureInfo.InvariantCulture),
                        kv.Value.Y.ToString(CultureInfo.InvariantCulture));
                _doc.ValueTable.SetValue(PositionsValueTableKey, JsonConvert.SerializeObject(serializable));
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to flush positions to ValueTable: " + ex.Message);
            }
        }

        private void EnsureTagsLoaded()
        {
            EnsureLoaded();
            if (_tagsLoaded) return;
            _tagsLoaded = true;

            string json = null;
            try { json = _doc.ValueTable.GetValue(TagsValueTableKey, null); }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to read tags ValueTable: " + ex.Message);
            }
            if (string.IsNullOrEmpty(json)) return;

            try
            {
                // shape: { "<id>": "tag text" }
                var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (map == null) return;
                foreach (var kv in map)
                    if (int.TryParse(kv.Key, out int id))
                        _tags[id] = kv.Value;
                Log.Debug($"[RavenObjectStore] Loaded {_tags.Count} tag(s)");
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to deserialize tags: " + ex.Message);
            }
        }

        private void FlushTags()
        {
            try
            {
                var serializable = new Dictionary<string, string>();
                foreach (var kv in _tags)
                    serializable[kv.Key.ToString()] = kv.Value;
                _doc.ValueTable.SetValue(TagsValueTableKey, JsonConvert.SerializeObject(serializable));
            }
            catch (Exception ex)
            {
                Log.Error("[RavenObjectStore] Failed to flush tags to ValueTable: " + ex.Message);
            }
        }

        private void CleanupPositions()
        {
            EnsurePositionsLoaded();
            var staleIds = new List<int>();
            foreach (var kv in _ravenPositions)
            {
                // A position is stale once its id has no GUID or its object is no longer in the
                // document.
                if (!_idToGuid.ContainsKey(kv.Key) || _doc.FindObject(_idToGuid[kv.Key], true) == null)
                    staleIds.Add(kv.Key);
            }
            if (staleIds.Count == 0) return;
            foreach (var id in staleIds) _ravenPositions.Remove(id);
            Log.Debug($"[RavenObjectStore] CleanupPositions pruned {staleIds.Count} stale position(s)");
            FlushPositions();
        }

        private static bool TryParseGroupNum(string groupId, out int num)
        {
            num = 0;
            if (string.IsNullOrWhiteSpace(groupId))
                return false;
            // Any run of leading g or G is skipped, so "gg5" yields 5; zero and numbers that do
            // not fit in an int are rejected.
            var digits = new string(groupId.SkipWhile(c => c == 'g' || c == 'G').TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out num) && num > 0;
        }

        /// <summary>
        /// Normalize a client-supplied group id to the canonical lowercase "g&lt;N&gt;" form.
        /// Returns empty string if the input is null or whitespace.
        /// </summary>
        public static string NormalizeGroupId(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                return string.Empty;
            // Only the leading "g" is replaced and the rest is not checked, so "gabc" becomes
            // "gabc" and "Group" becomes "group".
            string trimmed = groupId.Trim();
            if (trimmed.Length == 0)
                return string.Empty;
            // Accept "g<N>" or plain "<N>" — both normalize to "g<N>"
            if (trimmed.StartsWith("g", StringComparison.OrdinalIgnoreCase))
            {
                string rest = trimmed.Substring(1);
                return "g" + rest.ToLowerInvariant();
            }
            return "g" + trimmed.ToLowerInvariant();
        }

        /// <summary>Parses the numeric part of a "g&lt;N&gt;" group id; returns false if it has none greater than zero.</summary>
        [Obsolete("Use GetGroupGuid / GetOrAssignGroupId instead. Group IDs are now stored as strings.")]
        public static bool TryParseGroupId(string groupId, out int id)
        {
            id = 0;
            if (string.IsNullOrWhiteSpace(groupId))
                return false;
            // This is the same parse as TryParseGroupNum: "g0" and strings with no digits return
            // false.
            var digits = new string(groupId.SkipWhile(c => c == 'g' || c == 'G').TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out id) && id > 0;
        }
    }
}
