/*
 * Edits Grasshopper group membership using stable string group IDs and integer node IDs, which the
 * shared RavenObjectStore translates to document GUIDs. Public entries resolve the group through
 * GetOrResolveGroup, which also drops mappings whose group has left the document. Node IDs go
 * through GetGuidsFromNodeIds, which silently skips IDs with no GUID or no live object. Methods
 * that change a group's members then expire its caches and layout. SetGroupMembers is the one path
 * that also pulls newly added nodes out of other groups.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.Core.Services;

public class SetGroupMembershipService(RavenObjectStore store)
{
    /// <summary>
    /// All ID-to-GUID lookups and group ID mappings go through this store; a null store fails at
    /// construction.
    /// </summary>
    private readonly RavenObjectStore _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>
    /// Adds nodes to a group. Resolves or creates the group in the RavenObjectStore.
    /// </summary>
    public void AddNodesToGroup(GH_Document doc, string groupId, IEnumerable<int> nodeIds)
    {
        // Uses the default createIfNotFound of true, so an unknown or stale group ID produces a
        // fresh empty group mapped to that ID before the nodes are added.
        var group = GetOrResolveGroup(doc, groupId);

        // With creation on, null only comes back when the normalized ID is blank.
        if (group == null)
            return;
        foreach (Guid guid in GetGuidsFromNodeIds(doc, nodeIds))
        {
            // The Contains check keeps nodes already in the group, or duplicate node IDs in the
            // input, from being added twice.
            if (!group.ObjectIDs.Contains(guid))
            {
                group.AddObject(guid);
            }
        }

        // Caches and layout are expired even when nothing was added, so the group's cached state
        // and drawn layout match its members.
        group.ExpireCaches();
        group.Attributes?.ExpireLayout();
    }

    public void RemoveNodesFromGroup(GH_Document doc, string groupId, IEnumerable<int> nodeIds)
    {
        // Removal never creates a group: an unknown ID, or one whose group has left the document,
        // is a no-op.
        var group = GetOrResolveGroup(doc, groupId, createIfNotFound: false);
        if (group == null)
            return;
        foreach (Guid guid in GetGuidsFromNodeIds(doc, nodeIds))
        {
            if (group.ObjectIDs.Contains(guid))
            {
                group.RemoveObject(guid);
            }
        }

        group.ExpireCaches();
        group.Attributes?.ExpireLayout();
    }

    private GH_Group GetOrResolveGroup(GH_Document doc, string groupId, bool createIfNotFound = true)
    {
        // Normalization runs before both the blank check and the store lookup, so IDs that
        // normalize to the same string reach the same group.
        string normalizedGroupId = RavenObjectStore.NormalizeGroupId(groupId);
        if (string.IsNullOrWhiteSpace(normalizedGroupId))
            return null;

        Guid? storedGuid = _store.GetGroupGuid(normalizedGroupId);
        if (storedGuid.HasValue)
        {
            var found = doc.FindObject(storedGuid.Value, true) as GH_Group;
            // A stored GUID that no longer finds a group means the mapping is stale; it is dropped
            // so the ID can be remapped below.
            if (found != null)
                return found;

            // Group GUID exists in schema but object not found in doc
            _store.RemoveGroupById(normalizedGroupId);
        }

        // A new group gets the default nickname and a translucent blue (alpha 150 of 255), is
        // added to the document and mapped to the normalized ID, so the next call with that ID
        // finds it.
        if (createIfNotFound)
        {
            // Create a new group with the stable ID
            var group = new GH_Group
            {
                NickName = "Group",
                Colour = Color.FromArgb(150, 56, 129, 184),
            };
            doc.AddObject(group, false, int.MaxValue);

            // Store the stable ID -> GUID mapping
            _store.MapGroupId(group.InstanceGuid, normalizedGroupId, doc);

            return group;
        }

        return null;
    }

    /// <summary>
    /// Converts IDs in input order, dropping IDs the store cannot map and GUIDs with no object in
    /// the document; duplicates pass through, so callers test Contains or build a set. Example: [3,
    /// 7, 3] with 7 unmapped gives [g3, g3].
    /// </summary>
    private IEnumerable<Guid> GetGuidsFromNodeIds(GH_Document doc, IEnumerable<int> nodeIds)
    {
        var guids = new List<Guid>();
        foreach (int id in nodeIds)
        {
            Guid? guid = _store.GetGuid(id);
            if (guid.HasValue && doc.FindObject(guid.Value, true) != null)
            {
                guids.Add(guid.Value);
            }
        }
        return guids;
    }

    /// <summary>
    /// Sets the group members to exactly the specified set of nodes.
    /// </summary>
    public (int addedCount, int removedCount) SetGroupMembers(GH_Document doc, string groupId, IEnumerable<int> nodeIds)
    {
        // Unlike AddNodesToGroup this never creates the group; an unresolved ID returns (0, 0).
        var group = GetOrResolveGroup(doc, groupId, createIfNotFound: false);
        if (group == null)
            return (0, 0);
        // Both sides become sets so the diff is by GUID and duplicate input IDs cannot inflate the
        // counts.
        var intendedGuids = new HashSet<Guid>(GetGuidsFromNodeIds(doc, nodeIds));
        var currentGuids = new HashSet<Guid>(group.ObjectIDs ?? Enumerable.Empty<Guid>());

        // Remove nodes not in the intended set
        var toRemove = currentGuids.Except(intendedGuids).ToList();
        // toRemove is computed before any change, so added nodes are never counted as removed.
        // Example: current {A, B}, intended {B, C} removes A, adds C and returns (1, 1).
        foreach (var guid in toRemove)
        {
            group.RemoveObject(guid);
        }

        // Add nodes not currently in group
        var toAdd = intendedGuids.Except(currentGuids).ToList();
        foreach (var guid in toAdd)
        {
            // Remove node from any other groups first
            var allGroups = doc.Objects.OfType<GH_Group>();
            // For each node being added, every other group holding it loses it and is refreshed at
            // once; nodes already in the target group are not checked against other groups.
            foreach (var otherGroup in allGroups)
            {
                // Comparing InstanceGuid skips the target group itself; the null check covers
                // groups without an ID list.
                if (otherGroup.InstanceGuid != group.InstanceGuid && otherGroup.ObjectIDs != null && otherGroup.ObjectIDs.Contains(guid))
                {
                    otherGroup.RemoveObject(guid);
                    otherGroup.ExpireCaches();
                    otherGroup.Attributes?.ExpireLayout();
                }
            }

            group.AddObject(guid);
        }
        // The target group is refreshed only when its membership actually changed.
        if (toRemove.Count > 0 || toAdd.Count > 0)
        {
            group.ExpireCaches();
            group.Attributes?.ExpireLayout();
        }

        return (toAdd.Count, toRemove.Count);
    }

    /// <summary>
    /// Gets all groups that contain a specific node by its group ID.
    /// </summary>
    public List<string> GetGroupsForNode(GH_Document doc, int nodeId)
    {
        var groups = new List<string>();
        var nodeGuid = _store.GetGuid(nodeId);
        // A node ID with no GUID yields an empty list rather than an error.
        if (!nodeGuid.HasValue) return groups;

        var nodeGuidValue = nodeGuid.Value;

        // A node in several groups yields one ID per containing group, in the order of
        // doc.Objects.
        var allGroups = doc.Objects.OfType<GH_Group>();
        foreach (var group in allGroups)
        {
            if (group.ObjectIDs != null && group.ObjectIDs.Contains(nodeGuidValue))
            {
                // Uses the same GetOrAssignGroupId call that CreateGroup uses to register a new
                // group.
                var groupId = _store.GetOrAssignGroupId(group.InstanceGuid);
                groups.Add(groupId);
            }
        }

        return groups;
    }

    /// <summary>
    /// Removes a node from all groups it belongs to.
    /// </summary>
    public void RemoveNodeFromAllGroups(GH_Document doc, int nodeId)
    {
        var nodeGuid = _store.GetGuid(nodeId);
        if (!nodeGuid.HasValue) return;

        var nodeGuidValue = nodeGuid.Value;

        // Only groups that contain the node are changed and refreshed; an unmapped node ID has
        // already returned.
        var allGroups = doc.Objects.OfType<GH_Group>();
        foreach (var group in allGroups)
        {
            if (group.ObjectIDs != null && group.ObjectIDs.Contains(nodeGuidValue))
            {
                group.RemoveObject(nodeGuidValue);
                group.ExpireCaches();
                group.Attributes?.ExpireLayout();
            }
        }
    }

    /// <summary>
    /// Removes a node from all groups by its GUID (used when node is deleted).
    /// </summary>
    public void RemoveNodeFromAllGroupsByGuid(GH_Document doc, Guid nodeGuid)
    {
        // Matches groups on the GUID directly, with no store lookup.
        var allGroups = doc.Objects.OfType<GH_Group>();
        foreach (var group in allGroups)
        {
            if (group.ObjectIDs != null && group.ObjectIDs.Contains(nodeGuid))
            {
                group.RemoveObject(nodeGuid);
                group.ExpireCaches();
                group.Attributes?.ExpireLayout();
            }
        }
    }

    /// <summary>
    /// Deletes a group (without deleting its member nodes).
    /// </summary>
    public List<int> DeleteGroup(GH_Document doc, string groupId)
    {
        // Holds the former members' node IDs; the member nodes stay in the document.
        var deletedNodeIds = new List<int>();
        var normalizedGroupId = RavenObjectStore.NormalizeGroupId(groupId);
        if (string.IsNullOrWhiteSpace(normalizedGroupId))
            return deletedNodeIds;

        var groupGuid = _store.GetGroupGuid(normalizedGroupId);
        if (!groupGuid.HasValue) return deletedNodeIds;

        var group = doc.FindObject(groupGuid.Value, true) as GH_Group;
        // If the stored GUID no longer finds a group, an empty list is returned and the mapping is
        // left in the store, unlike GetOrResolveGroup.
        if (group == null) return deletedNodeIds;

        // Collect member node IDs before deletion
        if (group.ObjectIDs != null)
        {
            // Members are read while the group is still in the document; members with no store ID
            // are left out.
            foreach (var nodeGuid in group.ObjectIDs)
            {
                var id = _store.GetId(nodeGuid);
                if (id.HasValue)
                    deletedNodeIds.Add(id.Value);
            }
        }

        // Remove group from document
        doc.RemoveObject(group, false);

        // Remove from store
        _store.RemoveGroupById(normalizedGroupId);

        return deletedNodeIds;
    }

    /// <summary>
    /// Creates a new group with full properties (color, description).
    /// </summary>
    public string CreateGroup(GH_Document doc, string nickname, string description, string color, IEnumerable<int> initialMemberIds)
    {
        // Create the group
        var group = new GH_Group
        {
            NickName = nickname ?? "Group",
            Colour = Color.FromArgb(150, 56, 129, 184),
        };

        // A blank description leaves the group's default.
        if (!string.IsNullOrWhiteSpace(description))
        {
            group.Description = description;
        }

        // A colour that fails to parse, or the word none, keeps the default translucent blue.
        if (!string.IsNullOrWhiteSpace(color))
        {
            var parsedColor = ParseHexColor(color);
            if (parsedColor.HasValue)
            {
                group.Colour = parsedColor.Value;
            }
        }

        // The group is added before its ID is assigned and before any members are added.
        doc.AddObject(group, false, int.MaxValue);

        // Store the stable ID -> GUID mapping
        var groupId = _store.GetOrAssignGroupId(group.InstanceGuid);

        // Add initial members
        if (initialMemberIds != null)
        {
            // Initial members get the same filtering as AddNodesToGroup; a null list leaves the
            // group empty and not refreshed.
            foreach (Guid guid in GetGuidsFromNodeIds(doc, initialMemberIds))
            {
                if (!group.ObjectIDs.Contains(guid))
                {
                    group.AddObject(guid);
                }
            }
            group.ExpireCaches();
            group.Attributes?.ExpireLayout();
        }

        // The returned ID is what later calls pass as groupId.
        return groupId;
    }

    /// <summary>
    /// Resolves or creates a group by ID, returning the GH_Group instance.
    /// </summary>
    public GH_Group ResolveGroup(GH_Document doc, string groupId, bool createIfNotFound = false)
    {
        // Defaults to not creating, unlike AddNodesToGroup; pass true for the create-and-map path.
        return GetOrResolveGroup(doc, groupId, createIfNotFound);
    }

    /// <summary>
    /// Parses a hex color string (#RRGGBB or #AARRGGBB) to a Color.
    /// </summary>
    private static Color? ParseHexColor(string hex)
    {
        // Blank input and the literal none, in any letter case, mean no colour.
        if (string.IsNullOrWhiteSpace(hex) || hex.Equals("none", StringComparison.OrdinalIgnoreCase))
            return null;

        // A non-hex pair makes Convert.ToInt32 throw; the catch turns that into null.
        try
        {
            // Every leading # is removed, and the remaining length picks the format; any length
            // other than 6 or 8 returns null.
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                // Six digits get the fixed alpha 150 used by the default colour. Example: #3880B8
                // gives r 56, g 128, b 184.
                return Color.FromArgb(150, r, g, b);
            }
            if (hex.Length == 8)
            {
                // Eight digits are read as AARRGGBB, alpha first.
                int a = Convert.ToInt32(hex.Substring(0, 2), 16);
                int r = Convert.ToInt32(hex.Substring(2, 2), 16);
                int g = Convert.ToInt32(hex.Substring(4, 2), 16);
                int b = Convert.ToInt32(hex.Substring(6, 2), 16);
                return Color.FromArgb(a, r, g, b);
            }
        }
        catch
        {
            // Ignore parse errors
        }

        return null;
    }
}
