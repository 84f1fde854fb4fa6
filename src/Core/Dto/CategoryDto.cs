using System.Collections.Generic;
using Newtonsoft.Json;

namespace Raven.Core.Dto
{
    /// <summary>
    /// Represents a category metadata entry written to the Raven snapshot.
    /// Order is defined by list position.
    /// </summary>
    public class CategoryDto
    {
        /// <summary>
        /// Gets or sets the category identifier.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the display name of the category.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the list of subgroup metadata entries.
        /// </summary>
        [JsonProperty("subgroups")]
        public List<SubgroupDto> Subgroups { get; set; } = new List<SubgroupDto>();
    }

    /// <summary>
    /// Represents a subgroup entry that belongs to a category.
    /// </summary>
    public class SubgroupDto
    {
        /// <summary>
        /// Gets or sets the unique subgroup identifier.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the display name of the subgroup.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Represents a component entry in the catalog snapshot.
    /// </summary>
    public class ComponentCatalogEntry
    {
        /// <summary>
        /// Gets or sets the display name of the component.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the nickname of the component.
        /// </summary>
        public string NickName { get; set; }

        /// <summary>
        /// Gets or sets the fully qualified component name when available.
        /// </summary>
        public string QualifiedName { get; set; }

        /// <summary>
        /// Gets or sets the category identifier for this entry.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the optional subcategory identifier.
        /// </summary>
        public string Subcategory { get; set; }

        /// <summary>
        /// Gets or sets the entry kind.
        /// </summary>
        public string Kind { get; set; }

        /// <summary>
        /// Gets or sets the Grasshopper component GUID string representation.
        /// </summary>
        public string ComponentGuid { get; set; }

        /// <summary>
        /// Gets or sets the display description for the component.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the input port metadata.
        /// </summary>
        public List<PortInfo> Inputs { get; set; }

        /// <summary>
        /// Gets or sets the output port metadata.
        /// </summary>
        public List<PortInfo> Outputs { get; set; }
    }

    /// <summary>
    /// Represents a single input or output port on a component.
    /// </summary>
    public class PortInfo
    {
        /// <summary>
        /// Gets or sets the port name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description of the port.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the port is optional.
        /// </summary>
        public bool Optional { get; set; }
    }

    /// <summary>
    /// Represents a component deletion targeting a component by name.
    /// </summary>
    public class DeletionDto
    {
        /// <summary>
        /// Gets or sets the component name or term to match.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the component Id.
        /// </summary>
        public int Id { get; set; }
    }

    /// <summary>
    /// Represents a request to move a node (component) on the canvas.
    /// </summary>
    public class MoveNodeDto
    {
        /// <summary>
        /// Gets or sets the component Id to move.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the absolute X coordinate. Mutually exclusive with Dx.
        /// </summary>
        public float? X { get; set; }

        /// <summary>
        /// Gets or sets the absolute Y coordinate. Mutually exclusive with Dy.
        /// </summary>
        public float? Y { get; set; }

        /// <summary>
        /// Gets or sets the delta X offset. Mutually exclusive with X.
        /// </summary>
        public float? Dx { get; set; }

        /// <summary>
        /// Gets or sets the delta Y offset. Mutually exclusive with Y.
        /// </summary>
        public float? Dy { get; set; }
    }

    /// <summary>
    /// Represents membership of components in a group.
    /// </summary>
    public class GroupMembershipDto
    {
        /// <summary>
        /// Gets or sets the unique identifier of the target group.
        /// </summary>
        public string GroupID { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the component IDs (int) that are members of the group.
        /// </summary>
        public List<int> IntIDs { get; set; } = new();
    }

    /// <summary>
    /// Represents a request to move a group and all of its internal members.
    /// </summary>
    public class MoveGroupDto
    {
        /// <summary>
        /// Gets or sets the target group identifier.
        /// </summary>
        public string GroupId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the absolute X coordinate. Mutually exclusive with Dx.
        /// </summary>
        public float? X { get; set; }

        /// <summary>
        /// Gets or sets the absolute Y coordinate. Mutually exclusive with Dy.
        /// </summary>
        public float? Y { get; set; }

        /// <summary>
        /// Gets or sets the delta X offset. Mutually exclusive with X.
        /// </summary>
        public float? Dx { get; set; }

        /// <summary>
        /// Gets or sets the delta Y offset. Mutually exclusive with Y.
        /// </summary>
        public float? Dy { get; set; }
    }
}
