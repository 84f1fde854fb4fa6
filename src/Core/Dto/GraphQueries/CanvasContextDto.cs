using System.Collections.Generic;
using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries
{
    /// <summary>
    /// Represents a snapshot of the entire canvas context including groups and nodes.
    /// </summary>
    public class CanvasContextDto
    {
        /// <summary>
        /// Gets or sets the list of groups on the canvas.
        /// </summary>
        [JsonProperty("Groups")]
        public List<GroupDto> Groups { get; set; } = new List<GroupDto>();

        /// <summary>
        /// Gets or sets the list of nodes on the canvas.
        /// </summary>
        [JsonProperty("Nodes")]
        public List<NodeDto> Nodes { get; set; } = new List<NodeDto>();
    }
}
