/*
 * JSON shape for a parameter's stored data: type name, count, reference flag, a single value or a
 * list of values, and reference IDs. Every property is omitted when null, so a DTO holding only
 * Value serialises as just that key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Raven.Core.Dto.GraphQueries;

public class PersistentDataDto
{
    [JsonProperty("Type", NullValueHandling = NullValueHandling.Ignore)]
    public string Type { get; set; }

    [JsonProperty("Count", NullValueHandling = NullValueHandling.Ignore)]
    public int? Count { get; set; }

    [JsonProperty("IsReferenced", NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsReferenced { get; set; }

    [JsonProperty("Value", NullValueHandling = NullValueHandling.Ignore)]
    public object Value { get; set; }

    [JsonProperty("Values", NullValueHandling = NullValueHandling.Ignore)]
    public List<object> Values { get; set; }

    [JsonProperty("ReferenceIDs", NullValueHandling = NullValueHandling.Ignore)]
    public List<string> ReferenceIDs { get; set; }
}
