/*
 * JSON shape for one node parameter: names, access, data type, flags, modifiers, connections, data
 * summary, optional data tree and content, and persisted internal data. Connections, DataTree,
 * Content and Internal are omitted when null. The Value setter lets input give a bare value
 * instead of a full PersistentDataDto.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries;

public class ParamDto
{
    [JsonProperty("Name")]
    [RavenSchemaInclude]
    public string Name { get; set; }

    [JsonProperty("Nickname")]
    public string Nickname { get; set; }

    [JsonProperty("Description")]
    public string Description { get; set; }

    [JsonProperty("Access")]
    public string Access { get; set; }

    [JsonProperty("DataType")]
    public string DataType { get; set; }

    [JsonProperty("Optional")]
    public bool? Optional { get; set; }

    [JsonProperty("Connected")]
    public bool? Connected { get; set; }

    [JsonProperty("Modifiers")]
    public ParamModifiersDto Modifiers { get; set; }

    [JsonProperty("Connections", NullValueHandling = NullValueHandling.Ignore)]
    [RavenSchemaInclude]
    public List<ParamConnectionDto> Connections { get; set; }

    [JsonProperty("DataSummary")]
    public DataSummaryDto DataSummary { get; set; }

    [JsonProperty("DataTree", NullValueHandling = NullValueHandling.Ignore)]
    public List<DataBranchDto> DataTree { get; set; }

    [JsonProperty("Content", NullValueHandling = NullValueHandling.Ignore)]
    public string Content { get; set; }

    [JsonProperty("Internal", NullValueHandling = NullValueHandling.Ignore)]
    [RavenSchemaInclude]
    public PersistentDataDto Internal { get; set; }

    /// <summary>
    /// Write-only shorthand: a value supplied here is moved into
    /// <see cref="Internal"/> when no internal data is set yet.
    /// </summary>
    [JsonProperty("Value", NullValueHandling = NullValueHandling.Ignore)]
    public object Value
    {
        // Always null, and with NullValueHandling.Ignore the Value key is never written; output
        // carries the data under Internal instead.
        get => null;
        set
        {
            // A null value or an already set Internal leaves Internal as is. For example,
            // {"Value": 5} gives an Internal whose Value is 5 and whose Type and Count stay null.
            if (value != null && Internal == null)
            {
                Internal = new PersistentDataDto { Value = value };
            }
        }
    }
}
