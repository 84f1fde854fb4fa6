/*
 * Request shape for a group operation. Action and ID are always written and default to empty
 * strings, while node IDs, nickname, description and colour appear only when set. Node IDs here
 * are integers, not strings as in GroupDto.Nodes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries;

public class GroupOperationDto
{
    [JsonProperty("nodeIds", NullValueHandling = NullValueHandling.Ignore)]
    public List<int> NodeIds { get; set; }

    [JsonProperty("nickname", NullValueHandling = NullValueHandling.Ignore)]
    public string Nickname { get; set; }

    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public string Color { get; set; }

    [JsonProperty("action")]
    public string Action { get; set; } = string.Empty;

    [JsonProperty("ID")]
    public string ID { get; set; } = string.Empty;
}
