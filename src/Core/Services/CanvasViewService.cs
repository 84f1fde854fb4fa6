using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;

namespace Raven.Core.Services
{
    /// <summary>
    /// Points the user at nodes and groups: adds them, and the groups' members, to the selection
    /// and frames them in the active canvas's view.
    /// </summary>
    public sealed class CanvasViewService
    {
        /// <summary>Canvas units of room left around the framed objects.</summary>
        private const float FramePadding = 40f;

        private readonly RavenObjectStore _store;

        public CanvasViewService(RavenObjectStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Returns JSON: { message, framed, nodeIds, groupIds, unknownNodeIds, unknownGroupIds },
        /// or { error, ... } when none of the IDs exists. Framing needs the active canvas to show
        /// <paramref name="doc"/>; otherwise only the selection changes and framed is false.
        /// </summary>
        public string FocusCanvasView(GH_Document doc, List<int> nodeIds, List<string> groupIds)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            var foundNodeIds = new List<int>();
            var foundGroupIds = new List<string>();
            var unknownNodeIds = new List<int>();
            var unknownGroupIds = new List<string>();
            var boxes = new List<RectangleF>();
            var selectIds = new List<int>();

            foreach (var id in (nodeIds ?? new List<int>()).Distinct())
            {
                var guid = _store.GetGuid(id);
                var obj = guid.HasValue ? doc.FindObject(guid.Value, true) : null;
                if (obj == null || obj is GH_Group) { unknownNodeIds.Add(id); continue; }
                foundNodeIds.Add(id);
                selectIds.Add(id);
                AddBounds(boxes, obj);
            }

            var groups = new SetGroupMembershipService(_store);
            foreach (var groupId in (groupIds ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var group = string.IsNullOrWhiteSpace(groupId) ? null : groups.ResolveGroup(doc, groupId);
                if (group == null) { unknownGroupIds.Add(groupId ?? "<null>"); continue; }
                foundGroupIds.Add(_store.GetOrAssignGroupId(group.InstanceGuid));
                AddBounds(boxes, group);
                // A group box that is not laid out yet is covered by its members' boxes.
                foreach (var memberId in group.ObjectIDs)
                {
                    var member = doc.FindObject(memberId, true);
                    if (member == null) continue;
                    AddBounds(boxes, member);
                    if (!(member is GH_Group)) selectIds.Add(_store.GetOrAssignId(memberId));
                }
            }

            if (foundNodeIds.Count == 0 && foundGroupIds.Count == 0)
            {
                return JsonConvert.SerializeObject(new
                {
                    error = "None of the given node or group IDs exists in the document.",
                    unknownNodeIds,
                    unknownGroupIds
                });
            }

            var message = new SelectionService(_store).AddIdsAndGroupsToSelection(doc, selectIds, foundGroupIds);
            var framed = Frame(doc, boxes);

            return JsonConvert.SerializeObject(new
            {
                message,
                framed,
                nodeIds = foundNodeIds,
                groupIds = foundGroupIds,
                unknownNodeIds,
                unknownGroupIds
            });
        }

        private static void AddBounds(List<RectangleF> boxes, IGH_DocumentObject obj)
        {
            var bounds = obj.Attributes?.Bounds ?? RectangleF.Empty;
            if (bounds.Width > 0 && bounds.Height > 0)
                boxes.Add(bounds);
        }

        private static bool Frame(GH_Document doc, List<RectangleF> boxes)
        {
            var canvas = Instances.ActiveCanvas;
            if (canvas == null || !ReferenceEquals(canvas.Document, doc) || boxes.Count == 0)
                return false;

            var region = boxes.Aggregate(RectangleF.Union);
            region.Inflate(FramePadding, FramePadding);
            canvas.Viewport.Focus(region);
            // Framing zooms out to fit but never zooms in past 100 %, so one small node does not
            // fill the whole view.
            if (canvas.Viewport.Zoom > 1f)
                canvas.Viewport.Zoom = 1f;
            canvas.Refresh();
            return true;
        }
    }
}
