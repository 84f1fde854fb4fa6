/*
 * JSON shape for a group, with its nickname, member count, colour and member node list. Only
 * Description is omitted when null; ID and Name default to an empty string and "Group" when unset.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries;

public class GroupDto
{
    [JsonProperty("Nickname")]
    public string Nickname { get; set; }

    [JsonProperty("Description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    [JsonProperty("MemberCount")]
    public int MemberCount { get; set; }

    [JsonProperty("Color")]
    public string Color { get; set; }

    [JsonProperty("Nodes")]
    public List<string> Nodes { get; set; }

    [JsonProperty("ID")]
    public string ID { get; set; } = string.Empty;

    [JsonProperty("Name")]
    public string Name { get; set; } = "Group";
}
