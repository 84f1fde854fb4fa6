/*
 * Keeps a set of component guids for each review id, and mirrors the union of all sets into
 * ComponentOverlayStateStore as Added tags. Callers pass integer node ids, which are mapped to
 * guids through the top-level document's RavenObjectStore; ids that do not resolve to an existing
 * object are dropped. Every change runs under one lock and then re-applies the union, clearing
 * tags only from guids that left it. A node shared by two reviews therefore stays highlighted
 * until both have released it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Raven.Core.Services;
using Raven.Core.Utils;

namespace Raven.CanvasUI
{
    /// <summary>
    /// Held highlight state for component guids, keyed by the Review Tool review_id.
    /// Resolution always targets the top-level user document.
    /// </summary>
    public static class PendingRunHighlightService
    {
        private static readonly object _lock = new();
        private static readonly Dictionary<string, HashSet<Guid>> _reviewHighlights =
            new(StringComparer.Ordinal);
        /// <summary>
        /// The union last pushed to the overlay store, kept so that the next apply can clear only
        /// the guids that dropped out.
        /// </summary>
        private static HashSet<Guid> _activeHighlightGuids = new();

        public static bool HasActiveHighlights
        {
            get
            {
                lock (_lock)
                {
                    return _reviewHighlights.Count > 0 || _activeHighlightGuids.Count > 0;
                }
            }
        }

        /// <summary>
        /// Replaces the highlight set for one review with the resolved nodes.
        /// Empty <paramref name="nodeIds"/> clears only that review's highlights.
        /// </summary>
        public static IReadOnlyCollection<Guid> SetRunHighlights(
            string reviewId, IEnumerable<int> nodeIds)
        {
            // A blank review id returns an empty result without touching any state.
            if (string.IsNullOrWhiteSpace(reviewId)) return Array.Empty<Guid>();

            // Materialised once so that the log line and the resolve step see the same ids; a null
            // argument counts as empty. Duplicates are kept here and collapse later in
            // ResolveNodeGuids' HashSet.
            var unique = nodeIds?.ToList() ?? new List<int>();
            Log.Debug($"[PendingRunHighlightService] SetRunHighlights called: reviewId={reviewId}, nodeIds=[{string.Join(",", unique)}]");

            var doc = DocumentHelper.GetTopLevelDocument();
            if (doc == null)
            {
                Log.Debug("[PendingRunHighlightService] No document found, clearing highlights.");
                // With no document nothing can resolve, so this review's entry is removed exactly
                // as if no ids had been given.
                ClearRunHighlights(reviewId);
                return Array.Empty<Guid>();
            }

            var resolved = ResolveNodeGuids(doc, unique);
            Log.Debug($"[PendingRunHighlightService] Resolved {resolved.Count}/{unique.Count} node IDs to GUIDs.");

            lock (_lock)
            {
                // An empty result removes the review key instead of storing an empty set, so
                // HasActiveHighlights counts only reviews that hold guids.
                if (resolved.Count == 0)
                    _reviewHighlights.Remove(reviewId);
                else
                    _reviewHighlights[reviewId] = resolved;

                ApplyHighlights_NoLock();
                int totalHighlighted = _activeHighlightGuids.Count;
                Log.Debug($"[PendingRunHighlightService] After apply: {totalHighlighted} total nodes highlighted across {_reviewHighlights.Count} reviews.");
                // Returns a copy of this review's resolved guids, not the union. For example, ids
                // [3, 3, 7] where only 3 resolves return one guid.
                return resolved.ToList();
            }
        }

        /// <summary>Removes held highlights for one review only; other reviews are left intact.</summary>
        public static bool ClearRunHighlights(string reviewId)
        {
            if (string.IsNullOrWhiteSpace(reviewId)) return false;

            lock (_lock)
            {
                bool removed = _reviewHighlights.Remove(reviewId);
                // Recomputing the union after the removal leaves guids that another review still
                // holds with their tag.
                ApplyHighlights_NoLock();
                return removed;
            }
        }

        public static void ClearAll()
        {
            lock (_lock)
            {
                _reviewHighlights.Clear();
                // Only guids this service applied are cleared from the overlay store, so tags set
                // there by other callers stay.
                if (_activeHighlightGuids.Count > 0)
                {
                    ComponentOverlayStateStore.Clear(_activeHighlightGuids);
                    _activeHighlightGuids = new HashSet<Guid>();
                }
            }
        }

        private static HashSet<Guid> ResolveNodeGuids(GH_Document doc, IEnumerable<int> nodeIds)
        {
            var resolved = new HashSet<Guid>();
            if (doc == null) return resolved;

            var store = RavenObjectStore.For(doc);
            store.Cleanup();

            foreach (int nodeId in nodeIds ?? Enumerable.Empty<int>())
            {
                // Ids of zero or below are skipped without a store lookup.
                if (nodeId <= 0) continue;
                var guid = store.GetGuid(nodeId);
                // A guid is kept only if the store maps the id and the document still finds an
                // object with that guid.
                if (guid.HasValue && doc.FindObject(guid.Value, true) != null)
                    resolved.Add(guid.Value);
            }

            return resolved;
        }

        /// <summary>
        /// Computes the union of all held reviews' guids and applies the minimal
        /// diff against the currently-applied set: removed nodes lose Added tags,
        /// newly-added nodes gain them. Caller must hold <see cref="_lock"/>.
        /// </summary>
        private static void ApplyHighlights_NoLock()
        {
            var union = new HashSet<Guid>(_reviewHighlights.Values.SelectMany(ids => ids));
            // toClear holds guids applied last time but absent from the new union. For example, a
            // previous set {A, B} and a union {B, C} clear A, then set B and C.
            var toClear = _activeHighlightGuids.Except(union).ToList();
            if (toClear.Count > 0)
                ComponentOverlayStateStore.Clear(toClear);
            if (union.Count > 0)
                ComponentOverlayStateStore.Set(union, new ComponentOverlayState(OverlayTag.Added));
            _activeHighlightGuids = union;
        }
    }
}
