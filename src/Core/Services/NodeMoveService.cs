using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Raven.Core.Dto;

namespace Raven.Core.Services
{
    /// <summary>
    /// Moves nodes and whole groups on the canvas, and gathers every rejected entry into one
    /// result instead of throwing.
    /// </summary>
    public static class NodeMoveService
    {
        public sealed class MoveResult
        {
            /// <summary>Entries (nodes or groups) that were actually moved.</summary>
            public int MovedCount { get; set; }
            /// <summary>What was moved: "node(s)" or "group(s)".</summary>
            public string Noun { get; set; } = "node(s)";
            public List<string> UnknownIds { get; } = new List<string>();
            public List<string> InvalidEntries { get; } = new List<string>();

            public string ToMessage()
            {
                var parts = new List<string> { $"Moved {MovedCount} {Noun}." };
                if (UnknownIds.Count > 0)
                    parts.Add($"Error: unknown IDs: {string.Join(",", UnknownIds)}.");
                if (InvalidEntries.Count > 0)
                    parts.Add($"Error: invalid entries: {string.Join("; ", InvalidEntries)}.");
                return string.Join(" ", parts);
            }
        }

        /// <summary>
        /// Per axis: X (or Y) places the node's pivot absolutely, Dx (or Dy) shifts it, and an axis
        /// given neither stays where it is. Both forms on one axis, or no coordinate at all, is
        /// rejected.
        /// </summary>
        public static MoveResult MoveNodes(GH_Document doc, List<MoveNodeDto> moves)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            var result = new MoveResult { Noun = "node(s)" };
            var store = RavenObjectStore.For(doc);
            foreach (var move in moves ?? new List<MoveNodeDto>())
            {
                if (move == null) continue;
                if (!IsValid(move.X, move.Y, move.Dx, move.Dy, out var problem))
                {
                    result.InvalidEntries.Add($"Id {move.Id}: {problem}");
                    continue;
                }

                var guid = store.GetGuid(move.Id);
                var obj = guid.HasValue ? doc.FindObject(guid.Value, true) : null;
                // Groups have no position of their own; they are moved with MoveGroups.
                if (obj == null || obj is GH_Group)
                {
                    result.UnknownIds.Add(move.Id.ToString());
                    continue;
                }

                if (obj.Attributes == null)
                    obj.CreateAttributes();
                var pivot = obj.Attributes.Pivot;
                var x = move.X ?? pivot.X + (move.Dx ?? 0f);
                var y = move.Y ?? pivot.Y + (move.Dy ?? 0f);
                SetPivot(store, obj, new PointF(x, y));
                result.MovedCount++;
            }
            return result;
        }

        /// <summary>
        /// Shifts every member of each group by one delta: X+Y place the group box's top-left
        /// corner, Dx/Dy shift it (a missing axis is 0). Nested groups move with their members.
        /// </summary>
        public static MoveResult MoveGroups(GH_Document doc, List<MoveGroupDto> groupMoves)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            var result = new MoveResult { Noun = "group(s)" };
            var store = RavenObjectStore.For(doc);
            var groups = new SetGroupMembershipService(store);
            foreach (var move in groupMoves ?? new List<MoveGroupDto>())
            {
                if (move == null) continue;
                if (string.IsNullOrWhiteSpace(move.GroupId))
                {
                    result.InvalidEntries.Add("GroupId missing");
                    continue;
                }
                if (!IsValid(move.X, move.Y, move.Dx, move.Dy, out var problem))
                {
                    result.InvalidEntries.Add($"GroupId {move.GroupId}: {problem}");
                    continue;
                }

                var group = groups.ResolveGroup(doc, move.GroupId);
                if (group == null)
                {
                    result.UnknownIds.Add(move.GroupId);
                    continue;
                }

                var members = CollectMembers(doc, group);
                if (members.Count == 0)
                {
                    result.InvalidEntries.Add($"GroupId {move.GroupId}: group has no members to move");
                    continue;
                }

                var box = GroupBox(group, members);
                var dx = move.X.HasValue ? move.X.Value - box.Left : move.Dx ?? 0f;
                var dy = move.Y.HasValue ? move.Y.Value - box.Top : move.Dy ?? 0f;
                foreach (var member in members)
                {
                    var pivot = member.Attributes.Pivot;
                    SetPivot(store, member, new PointF(pivot.X + dx, pivot.Y + dy));
                }

                // The box follows its members; expiring it makes the canvas reflow it now.
                group.ExpireCaches();
                group.Attributes?.ExpireLayout();
                result.MovedCount++;
            }
            return result;
        }

        private static bool IsValid(float? x, float? y, float? dx, float? dy, out string problem)
        {
            problem = string.Empty;
            if (x.HasValue && dx.HasValue) { problem = "X and Dx are both given"; return false; }
            if (y.HasValue && dy.HasValue) { problem = "Y and Dy are both given"; return false; }
            if (!x.HasValue && !y.HasValue && !dx.HasValue && !dy.HasValue) { problem = "no X, Y, Dx or Dy given"; return false; }
            return true;
        }

        /// <summary>
        /// Sets the pivot and forgets any layout-assigned position, so later incremental layouts
        /// treat the node as deliberately placed and leave it alone.
        /// </summary>
        private static void SetPivot(RavenObjectStore store, IGH_DocumentObject obj, PointF pivot)
        {
            obj.Attributes.Pivot = pivot;
            obj.Attributes.ExpireLayout();
            var id = store.GetId(obj.InstanceGuid);
            if (id.HasValue)
                store.ClearRavenPosition(id.Value);
        }

        /// <summary>
        /// The group's non-group objects, following nested groups; each object appears once.
        /// </summary>
        private static List<IGH_DocumentObject> CollectMembers(GH_Document doc, GH_Group group)
        {
            var members = new List<IGH_DocumentObject>();
            var seen = new HashSet<Guid> { group.InstanceGuid };
            var pending = new Queue<Guid>(group.ObjectIDs);
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                if (!seen.Add(id)) continue;
                var obj = doc.FindObject(id, true);
                if (obj == null) continue;
                if (obj is GH_Group inner)
                {
                    foreach (var innerId in inner.ObjectIDs) pending.Enqueue(innerId);
                    continue;
                }
                if (obj.Attributes == null)
                    obj.CreateAttributes();
                members.Add(obj);
            }
            return members;
        }

        /// <summary>
        /// The group's box as drawn; when the box is not laid out yet, the union of its members'
        /// bounds.
        /// </summary>
        private static RectangleF GroupBox(GH_Group group, List<IGH_DocumentObject> members)
        {
            var bounds = group.Attributes?.Bounds ?? RectangleF.Empty;
            if (bounds.Width > 0 && bounds.Height > 0)
                return bounds;
            return members.Select(m => m.Attributes.Bounds).Aggregate(RectangleF.Union);
        }
    }
}
