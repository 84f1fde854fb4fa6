/*
 * JSON shape for one node: integer ID, name, tag, description, category, canvas location, internal
 * data, inputs and outputs, errors, warnings and group names. Subgraph nests further NodeDto
 * entries and, like Selected, is dropped from output when null; every other property is written
 * even when null. Only ID, Name, Tag and Inputs carry RavenSchemaInclude.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Dto.GraphQueries;

public class NodeDto
{
    [JsonProperty("ID")]
    [RavenSchemaInclude]
    public int ID { get; set; }

    [JsonProperty("Name")]
    [RavenSchemaInclude]
    public string Name { get; set; }

    [JsonProperty("Tag")]
    [RavenSchemaInclude]
    public string Tag { get; set; }

    [JsonProperty("Description")]
    public string Description { get; set; }

    [JsonProperty("Category")]
    public string Category { get; set; }

    [JsonProperty("CanvasLocation")]
    public CanvasLocationDto CanvasLocation { get; set; }

    /// <summary>
    /// A JObject, so any JSON shape is kept here as is.
    /// </summary>
    [JsonProperty("Internal")]
    public JObject Internal { get; set; }

    [JsonProperty("Subgraph", NullValueHandling = NullValueHandling.Ignore)]
    public List<NodeDto> Subgraph { get; set; }

    [JsonProperty("Inputs")]
    [RavenSchemaInclude]
    public List<ParamDto> Inputs { get; set; }

    [JsonProperty("Outputs")]
    public List<ParamDto> Outputs { get; set; }

    [JsonProperty("Errors")]
    public List<string> Errors { get; set; }

    [JsonProperty("Warnings")]
    public List<string> Warnings { get; set; }

    [JsonProperty("Groups")]
    public List<string> Groups { get; set; }

    [JsonProperty("Selected", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Selected { get; set; }
}
