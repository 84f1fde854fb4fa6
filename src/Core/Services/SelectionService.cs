/*
 * Maps Raven integer node IDs and string group IDs to Grasshopper objects through RavenObjectStore
 * and selects them. It then reads the whole document's selection back and formats it as a single
 * text line. Selection is read and written by reflection, through a "Selected" property or a
 * "Select" method, trying the object's Attributes first and then the object itself. Reflection
 * failures are swallowed, so objects that cannot be selected are skipped without error. Reading
 * the selection back assigns store IDs to selected objects that lack one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.Core.Services
{
    /// <summary>
    /// Applies stable Raven node IDs and group IDs to the active Grasshopper selection state.
    /// </summary>
    public sealed class SelectionService
    {
        /// <summary>
        /// Shared store holding the persisted mapping between instance GUIDs and Raven IDs.
        /// </summary>
        private readonly RavenObjectStore _store;

        public SelectionService(RavenObjectStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Adds Grasshopper objects to the current selection, then returns the human-readable selection line.
        /// </summary>
        public string AddIdsToSelection(GH_Document doc, IEnumerable<int> nodeIds, bool overrideSelection = false)
        {
            return AddIdsAndGroupsToSelection(doc, nodeIds, Enumerable.Empty<string>(), overrideSelection);
        }

        /// <summary>
        /// Adds Grasshopper objects and/or groups to the current selection, then returns the
        /// human-readable selection line used by the prompt context.
        /// </summary>
        public string AddIdsAndGroupsToSelection(GH_Document doc, IEnumerable<int> nodeIds, IEnumerable<string> groupIds, bool overrideSelection = false)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // Drops non-positive IDs and duplicates; for example [3, 0, 3, -1] becomes [3].
            var normalizedNodeIds = (nodeIds ?? Enumerable.Empty<int>())
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            // IDs are normalized before the case-insensitive Distinct, so variants that normalize
            // alike collapse to one; IDs that end up blank are dropped.
            var normalizedGroupIds = (groupIds ?? Enumerable.Empty<string>())
                .Select(RavenObjectStore.NormalizeGroupId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Without override, the requested objects are added to whatever is already selected.
            if (overrideSelection)
            {
                ClearSelection(doc);
            }

            foreach (var id in normalizedNodeIds)
            {
                // Resolve by persisted ID map so behavior is deterministic for the same document.
                var guid = _store.GetGuid(id);
                // Unknown IDs are skipped silently rather than reported.
                if (!guid.HasValue) continue;

                var obj = doc.FindObject(guid.Value, true);
                if (obj != null)
                {
                    TrySetSelected(obj, true);
                }
            }

            foreach (var groupId in normalizedGroupIds)
            {
                var group = ResolveGroup(doc, groupId);
                if (group != null)
                {
                    TrySetSelected(group, true);
                }
            }

            // The line reflects the actual document state, so it includes earlier selections and
            // leaves out IDs that could not be resolved or selected.
            var currentSelectedIds = GetSelectedNodeIds(doc);
            var currentSelectedGroupIds = GetSelectedGroupIds(doc);
            TryRefreshCanvas();

            return BuildSelectionLine(currentSelectedIds, currentSelectedGroupIds);
        }

        private GH_Group ResolveGroup(GH_Document doc, string groupId)
        {
            var normalized = RavenObjectStore.NormalizeGroupId(groupId);
            if (string.IsNullOrWhiteSpace(normalized)) return null;

            // Fast path through the stored group GUID; if that misses, every group in the document
            // is scanned.
            var byGuid = _store.GetGroupGuid(normalized);
            if (byGuid.HasValue)
            {
                var direct = doc.FindObject(byGuid.Value, true) as GH_Group;
                if (direct != null) return direct;
            }

            foreach (var group in doc.Objects.OfType<GH_Group>())
            {
                // The scan also assigns IDs to groups that had none, so it can change the store.
                var id = _store.GetOrAssignGroupId(group.InstanceGuid);
                if (string.Equals(id, normalized, StringComparison.OrdinalIgnoreCase))
                    return group;
            }

            return null;
        }

        private void ClearSelection(GH_Document doc)
        {
            foreach (var obj in doc.Objects.OfType<IGH_DocumentObject>())
            {
                TrySetSelected(obj, false);
            }
        }

        private List<int> GetSelectedNodeIds(GH_Document doc)
        {
            var ids = new List<int>();
            foreach (var obj in doc.Objects.OfType<IGH_DocumentObject>())
            {
                // Only components and parameters count as nodes; groups and other objects are left
                // out.
                if (!IsNodeLikeObject(obj)) continue;
                if (!IsSelected(obj)) continue;

                // A selected object without a Raven ID gets a new one here.
                ids.Add(_store.GetOrAssignId(obj.InstanceGuid));
            }

            // Sorted ascending so the same selection always produces the same line.
            ids.Sort();
            return ids;
        }

        private List<string> GetSelectedGroupIds(GH_Document doc)
        {
            var ids = new List<string>();
            foreach (var group in doc.Objects.OfType<GH_Group>())
            {
                if (!IsSelected(group)) continue;

                ids.Add(_store.GetOrAssignGroupId(group.InstanceGuid));
            }

            ids.Sort(StringComparer.OrdinalIgnoreCase);
            return ids;
        }

        private static bool IsNodeLikeObject(IGH_DocumentObject obj)
        {
            return obj is IGH_Component || obj is IGH_Param;
        }

        private static bool IsSelected(IGH_DocumentObject obj)
        {
            try
            {
                // Attributes are checked first and the object itself second; either reporting true
                // counts as selected.
                if (TryReadSelected(obj.Attributes))
                    return true;

                return TryReadSelected(obj);
            }
            catch
            {
                // Reflection errors handled silently - selection state unavailable
            }
            return false;
        }

        /// <summary>
        /// Returns true if either the attributes or the object accepted the change.
        /// </summary>
        private static bool TrySetSelected(IGH_DocumentObject obj, bool selected)
        {
            try
            {
                if (TrySetSelectedCore(obj.Attributes, selected))
                    return true;

                return TrySetSelectedCore(obj, selected);
            }
            catch
            {
                // Reflection errors handled silently - selection state update skipped
            }

            return false;
        }

        private static bool TryReadSelected(object target)
        {
            if (target == null) return false;

            try
            {
                // Looks up a bool property named Selected, including non-public ones.
                var prop = target.GetType().GetProperty("Selected", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (prop != null && prop.PropertyType == typeof(bool))
                {
                    var raw = prop.GetValue(target);
                    return raw is bool s && s;
                }
            }
            catch
            {
                // Reflection errors handled silently - selection state unavailable
            }

            return false;
        }

        private static bool TrySetSelectedCore(object target, bool selected)
        {
            if (target == null)
            {
                return false;
            }

            var type = target.GetType();
            try
            {
                var prop = type.GetProperty("Selected", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // A read-only Selected property falls through to the Select method search below.
                if (prop != null && prop.PropertyType == typeof(bool) && prop.CanWrite)
                {
                    prop.SetValue(target, selected);
                    return true;
                }
            }
            catch
            {
                // Reflection errors handled silently
            }

            // Tries each method named Select; the first one with a matching signature is invoked
            // and ends the search.
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                         .Where(m => string.Equals(m.Name, "Select", StringComparison.Ordinal)))
            {
                try
                {
                    var methodParams = method.GetParameters();
                    if (methodParams.Length == 1 && methodParams[0].ParameterType == typeof(bool))
                    {
                        method.Invoke(target, new object[] { selected });
                        return true;
                    }

                    if (methodParams.Length == 2 && methodParams[0].ParameterType == typeof(bool) && methodParams[1].ParameterType == typeof(bool))
                    {
                        // For the two-bool overload, the requested state is passed first and false
                        // second.
                        method.Invoke(target, new object[] { selected, false });
                        return true;
                    }
                }
                catch
                {
                    // Reflection/method errors handled silently
                }
            }

            return false;
        }

        private static void TryRefreshCanvas()
        {
            try
            {
                var canvas = Instances.ActiveCanvas;
                canvas?.Refresh();
            }
            catch
            {
                // Never fail the tool on UI refresh issues.
            }
        }

        private static string BuildSelectionLine(IReadOnlyList<int> currentSelectedIds, IReadOnlyList<string> currentSelectedGroupIds)
        {
            // With no groups, the line uses the "User selected IDs:" wording. With groups, it uses
            // "node IDs" and joins both parts with "; ".
            if (currentSelectedGroupIds.Count == 0)
            {
                return BuildNodeSelectionLine(currentSelectedIds);
            }

            // Nodes are capped at 30 and groups at 15; for example, 32 nodes and one group give
            // the first 30 IDs, then ", and 2 more; group IDs: " plus the group.
            var nodePart = currentSelectedIds.Count > 0
                ? "User selected node IDs: " + JoinLimited(currentSelectedIds.Select(id => id.ToString()).ToList(), 30)
                : "User selected node IDs: none";
            var groupPart = "group IDs: " + JoinLimited(currentSelectedGroupIds, 15);
            return nodePart + "; " + groupPart;
        }

        private static string BuildNodeSelectionLine(IReadOnlyList<int> currentSelectedIds)
        {
            if (currentSelectedIds.Count == 0)
            {
                return "User selected IDs: none";
            }

            var preview = currentSelectedIds.Take(30).ToList();
            if (currentSelectedIds.Count <= 30)
            {
                return "User selected IDs: " + string.Join(", ", preview);
            }

            // For example, 35 IDs list the first 30 and end with ", and 5 more".
            var hidden = currentSelectedIds.Count - preview.Count;
            return "User selected IDs: " + string.Join(", ", preview) + $", and {hidden} more";
        }

        private static string JoinLimited(IReadOnlyList<string> values, int limit)
        {
            // Values beyond limit are counted, not listed; at or under the limit the plain joined
            // text is returned.
            var preview = values.Take(limit).ToList();
            var joined = string.Join(", ", preview);
            if (values.Count <= limit)
            {
                return joined;
            }

            return joined + $", and {values.Count - preview.Count} more";
        }
    }
}
