/*
 * Turns Grasshopper preview on or off for document nodes from two string lists, one per target
 * state, and reports the outcome in a VisibilityResult. SetVisibility parses both lists, rejects
 * "all" on both sides, drops IDs named on both sides, then runs the "all" passes before the
 * explicit IDs. Explicit IDs are mapped to object Guids through RavenObjectStore and then looked
 * up in the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.Core.Services
{
    public sealed class NodeVisibilityService
    {
        public sealed class VisibilityResult
        {
            public List<int> UnknownIds { get; } = new List<int>();
            public List<string> InvalidEntries { get; } = new List<string>();
            public List<int> NotPreviewable { get; } = new List<int>();
            public List<int> SkippedNoChange { get; } = new List<int>();
            public List<int> ConflictingIds { get; } = new List<int>();
            public int ShownCount { get; set; }
            public int HiddenCount { get; set; }
            /// <summary>
            /// Counts only real state flips from both the "all" pass and the ID pass; skips and
            /// no-ops are excluded.
            /// </summary>
            public int ChangedCount => ShownCount + HiddenCount;
            public string? Error { get; set; }

            /// <summary>
            /// An Error replaces the whole report; otherwise the counts sentence comes first and
            /// each non-empty list adds one sentence, e.g. "Preview turned on for 2 node(s), off
            /// for 0 node(s). Unknown IDs: 7."
            /// </summary>
            public string ToMessage()
            {
                if (Error != null) return Error;
                var parts = new List<string>
                {
                    $"Preview turned on for {ShownCount} node(s), off for {HiddenCount} node(s)."
                };
                if (UnknownIds.Count > 0)
                    parts.Add($"Unknown IDs: {string.Join(",", UnknownIds)}.");
                if (InvalidEntries.Count > 0)
                    parts.Add($"Invalid entries (need an int ID or \"all\"): {string.Join(",", InvalidEntries)}.");
                if (NotPreviewable.Count > 0)
                    parts.Add($"Not preview-capable: {string.Join(",", NotPreviewable)}.");
                if (SkippedNoChange.Count > 0)
                    parts.Add($"No-op (already at target): {string.Join(",", SkippedNoChange)}.");
                if (ConflictingIds.Count > 0)
                    parts.Add($"Skipped (listed in both on and off): {string.Join(",", ConflictingIds)}.");
                return string.Join(" ", parts);
            }
        }

        public const string AllKeyword = "all";

        /// <summary>
        /// Parse <paramref name="on"/> and <paramref name="off"/>; the literal "all" on a side
        /// selects every preview-capable, non-group node in the document. Unless "all" is used,
        /// only the listed IDs are affected. An "all" selection applies to every matching
        /// document object. IDs appearing on both sides are skipped and reported.
        /// </summary>
        public static VisibilityResult SetVisibility(GH_Document doc, IEnumerable<string>? on, IEnumerable<string>? off)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            var result = new VisibilityResult();
            var (onAll, onIds) = ParseEntries(on, result.InvalidEntries);
            var (offAll, offIds) = ParseEntries(off, result.InvalidEntries);

            // This returns before any node is touched, but entries already reported as invalid
            // stay in the result.
            if (onAll && offAll)
            {
                result.Error = "Error: both 'on' and 'off' contain \"all\" — ambiguous, nothing changed.";
                return result;
            }

            // Intersect yields each conflicting ID once while RemoveAll strips every copy, so on
            // [4,4] with off [4] leaves no 4 on either side and reports 4 once.
            var conflicts = onIds.Intersect(offIds).ToList();
            if (conflicts.Count > 0)
            {
                result.ConflictingIds.AddRange(conflicts);
                onIds.RemoveAll(conflicts.Contains);
                offIds.RemoveAll(conflicts.Contains);
            }

            // The "all" passes run before the explicit IDs, so an ID on the opposite side wins: on
            // ["all"] with off ["5"] shows everything, then hides node 5.
            if (onAll) ApplyToAll(doc, hidden: false, result);
            if (offAll) ApplyToAll(doc, hidden: true, result);

            var store = RavenObjectStore.For(doc);
            ApplyToIds(doc, store, onIds, hidden: false, result);
            ApplyToIds(doc, store, offIds, hidden: true, result);
            return result;
        }

        /// <summary>
        /// Groups are excluded, and objects already at the target state or not preview-capable are
        /// passed over without being reported, unlike in ApplyToIds.
        /// </summary>
        private static void ApplyToAll(GH_Document doc, bool hidden, VisibilityResult result)
        {
            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Group) continue;
                if (obj is IGH_PreviewObject p && p.IsPreviewCapable && p.Hidden != hidden)
                {
                    p.Hidden = hidden;
                    (obj as GH_DocumentObject)?.ExpirePreview(redraw: false);
                    if (hidden) result.HiddenCount++; else result.ShownCount++;
                }
            }
        }

        /// <summary>
        /// The first failing check decides where an ID is reported: no Guid or no document object
        /// gives UnknownIds, a non-preview object gives NotPreviewable, an unchanged state gives
        /// SkippedNoChange. An ID listed twice on one side is changed once, then reported as a
        /// no-op.
        /// </summary>
        private static void ApplyToIds(GH_Document doc, RavenObjectStore store, List<int> ids, bool hidden, VisibilityResult result)
        {
            foreach (var id in ids)
            {
                var guid = store.GetGuid(id);
                if (guid == null) { result.UnknownIds.Add(id); continue; }

                var obj = doc.FindObject(guid.Value, true);
                if (obj == null) { result.UnknownIds.Add(id); continue; }

                if (obj is not IGH_PreviewObject p || !p.IsPreviewCapable)
                {
                    result.NotPreviewable.Add(id);
                    continue;
                }

                if (p.Hidden == hidden) { result.SkippedNoChange.Add(id); continue; }

                p.Hidden = hidden;
                (obj as GH_DocumentObject)?.ExpirePreview(redraw: false);
                if (hidden) result.HiddenCount++; else result.ShownCount++;
            }
        }

        /// <summary>
        /// Splits a set_preview on/off array into a flag for the literal "all" keyword plus
        /// the explicit integer IDs; unparseable entries are collected into <paramref name="invalid"/>
        /// instead of being silently dropped. Null input yields an empty selection.
        /// </summary>
        public static (bool all, List<int> ids) ParseEntries(IEnumerable<string>? entries, List<string> invalid)
        {
            var all = false;
            var ids = new List<int>();
            if (entries == null) return (false, ids);

            foreach (var raw in entries)
            {
                var entry = raw?.Trim();
                // Blank entries are reported by their raw untrimmed text, and a null entry as
                // "<null>".
                if (string.IsNullOrEmpty(entry)) { invalid.Add(raw ?? "<null>"); continue; }
                // "all" matches in any case and can sit alongside numeric IDs on the same side;
                // both are returned.
                if (string.Equals(entry, AllKeyword, StringComparison.OrdinalIgnoreCase)) { all = true; continue; }
                // Rejected text such as "3.5" goes to the invalid list, which both sides share.
                if (int.TryParse(entry, out var id)) ids.Add(id);
                else invalid.Add(entry);
            }

            return (all, ids);
        }
    }
}
