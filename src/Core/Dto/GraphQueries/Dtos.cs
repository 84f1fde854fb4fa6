using System.Collections.Generic;
using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries
{
    /// <summary>
    /// Represents the canvas location of a component.
    /// </summary>
    public class CanvasLocationDto
    {
        /// <summary>
        /// Gets or sets the X coordinate.
        /// </summary>
        [JsonProperty("X")]
        public float? X { get; set; }

        /// <summary>
        /// Gets or sets the Y coordinate.
        /// </summary>
        [JsonProperty("Y")]
        public float? Y { get; set; }
    }

    /// <summary>
    /// Represents a single data item stored inside a Grasshopper parameter.
    /// </summary>
    public class DataItemDto
    {
        /// <summary>
        /// Gets or sets the type name of the data object.
        /// </summary>
        [JsonProperty("Type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets a preview string of the item's value.
        /// </summary>
        [JsonProperty("Preview")]
        public string Preview { get; set; }
    }

    /// <summary>
    /// Represents a single branch (list) of items within a Grasshopper DataTree.
    /// </summary>
    public class DataBranchDto
    {
        /// <summary>
        /// Gets or sets the formatted DataTree path (e.g., "{0;1}").
        /// </summary>
        [JsonProperty("Path")]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the items in this branch.
        /// </summary>
        [JsonProperty("Items")]
        public List<DataItemDto> Items { get; set; }
    }
}
