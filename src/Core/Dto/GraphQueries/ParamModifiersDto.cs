using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries;

/// <summary>
/// The custom converter replaces the attribute-driven mapping, so the JsonProperty names here take
/// no part in reading or writing.
/// </summary>
[JsonConverter(typeof(ParamModifiersDtoConverter))]
public class ParamModifiersDto
{
    [JsonProperty("Mapping")]
    public string Mapping { get; set; }

    [JsonProperty("Simplify")]
    public bool? Simplify { get; set; }

    [JsonProperty("Reverse")]
    public bool? Reverse { get; set; }

    [JsonProperty("Expression")]
    public string Expression { get; set; }

    [JsonProperty("Reparameterize")]
    public bool? Reparameterize { get; set; }

    /// <summary>
    /// True when the Expression key was present in the source JSON,
    /// even if its value was null.
    /// </summary>
    [JsonIgnore]
    public bool ExpressionSpecified { get; set; }
}
