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
            var framedAttributes = new List<IGH_Attributes>();
            var selectIds = new List<int>();

            foreach (var id in (nodeIds ?? new List<int>()).Distinct())
            {
                var guid = _store.GetGuid(id);
                var obj = guid.HasValue ? doc.FindObject(guid.Value, true) : null;
                if (obj == null || obj is GH_Group) { unknownNodeIds.Add(id); continue; }
                foundNodeIds.Add(id);
                selectIds.Add(id);
                AddBounds(framedAttributes, obj);
            }

            var groups = new SetGroupMembershipService(_store);
            foreach (var groupId in (groupIds ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var group = string.IsNullOrWhiteSpace(groupId) ? null : groups.ResolveGroup(doc, groupId);
                if (group == null) { unknownGroupIds.Add(groupId ?? "<null>"); continue; }
                foundGroupIds.Add(_store.GetOrAssignGroupId(group.InstanceGuid));
                AddBounds(framedAttributes, group);
                // A group box that is not laid out yet is covered by its members' boxes.
                foreach (var memberId in group.ObjectIDs)
                {
                    var member = doc.FindObject(memberId, true);
                    if (member == null) continue;
                    AddBounds(framedAttributes, member);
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
            var framed = Frame(doc, framedAttributes);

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

        private static void AddBounds(List<IGH_Attributes> framedAttributes, IGH_DocumentObject obj)
        {
            var bounds = obj.Attributes?.Bounds ?? RectangleF.Empty;
            if (bounds.Width > 0 && bounds.Height > 0)
                framedAttributes.Add(obj.Attributes);
        }

        private static bool Frame(GH_Document doc, List<IGH_Attributes> framedAttributes)
        {
            var canvas = Instances.ActiveCanvas;
            if (canvas == null || !ReferenceEquals(canvas.Document, doc) || framedAttributes.Count == 0)
                return false;

            canvas.Viewport.Focus(framedAttributes);
            // Framing zooms out to fit but never zooms in past 100 %, so one small node does not
            // fill the whole view.
            if (canvas.Viewport.Zoom > 1f)
                canvas.Viewport.Zoom = 1f;
            canvas.Refresh();
            return true;
        }
    }
}
