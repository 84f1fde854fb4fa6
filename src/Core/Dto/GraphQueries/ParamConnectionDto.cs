/*
 * Identifies a connected parameter by component ID and parameter name, both marked for schema
 * inclusion and as required.
 */
using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries;

public class ParamConnectionDto
{
    [JsonProperty("ComponentID")]
    [RavenSchemaInclude]
    [RavenSchemaRequired]
    public int? ComponentID { get; set; }

    [JsonProperty("ParamName")]
    [RavenSchemaInclude]
    [RavenSchemaRequired]
    public string ParamName { get; set; }
}
