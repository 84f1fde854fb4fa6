/*
 * JSON shape summarising a parameter's data: branch and item counts, type names, and an optional
 * depth and path preview. Branches, Items and Types are written even when null, unlike Depth and
 * PathPreview.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries;

public class DataSummaryDto
{
    [JsonProperty("Branches")]
    public int? Branches { get; set; }

    [JsonProperty("Items")]
    public int? Items { get; set; }

    [JsonProperty("Types")]
    public List<string> Types { get; set; }

    [JsonProperty("Depth", NullValueHandling = NullValueHandling.Ignore)]
    public int? Depth { get; set; }

    [JsonProperty("PathPreview", NullValueHandling = NullValueHandling.Ignore)]
    public string PathPreview { get; set; }
}
