/*
 * Custom Newtonsoft.Json converter for ParamModifiersDto. Reading loads the whole object and
 * copies the five known keys by case-insensitive lookup, ignoring any others, and writing emits
 * only the keys that are set. Expression is handled apart from the rest: ExpressionSpecified
 * records whether the key appeared. This lets an explicit null survive a read-and-write round trip
 * while an absent key stays absent.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Dto.GraphQueries;

public class ParamModifiersDtoConverter : JsonConverter<ParamModifiersDto>
{
    public override ParamModifiersDto ReadJson(JsonReader reader, Type objectType, ParamModifiersDto existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // A JSON null yields a null DTO rather than an empty one; existingValue is ignored, and a
        // new object is built every time.
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var obj = JObject.Load(reader);
        var result = new ParamModifiersDto();

        // Case-insensitive, so "mapping" also matches. For these four keys, a JSON null sets the
        // property to null, the same as a missing key.
        if (obj.TryGetValue("Mapping", StringComparison.OrdinalIgnoreCase, out var mapping))
        {
            result.Mapping = mapping.Value<string>();
        }

        if (obj.TryGetValue("Simplify", StringComparison.OrdinalIgnoreCase, out var simplify))
        {
            result.Simplify = simplify.Value<bool?>();
        }

        if (obj.TryGetValue("Reverse", StringComparison.OrdinalIgnoreCase, out var reverse))
        {
            result.Reverse = reverse.Value<bool?>();
        }

        if (obj.TryGetValue("Reparameterize", StringComparison.OrdinalIgnoreCase, out var reparameterize))
        {
            result.Reparameterize = reparameterize.Value<bool?>();
        }

        if (obj.TryGetValue("Expression", StringComparison.OrdinalIgnoreCase, out var expression))
        {
            result.ExpressionSpecified = true;
            // An explicit null is kept: {"Expression": null} reads as specified but null and is
            // written back out as "Expression": null.
            result.Expression = expression.Type == JTokenType.Null ? null : expression.Value<string>();
        }
        else
        {
            result.ExpressionSpecified = false;
        }

        return result;
    }

    public override void WriteJson(JsonWriter writer, ParamModifiersDto value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteStartObject();

        // Null strings and empty nullables are skipped, so a DTO with nothing set writes {}.
        if (value.Mapping != null)
        {
            writer.WritePropertyName("Mapping");
            writer.WriteValue(value.Mapping);
        }

        if (value.Simplify.HasValue)
        {
            writer.WritePropertyName("Simplify");
            writer.WriteValue(value.Simplify.Value);
        }

        if (value.Reverse.HasValue)
        {
            writer.WritePropertyName("Reverse");
            writer.WriteValue(value.Reverse.Value);
        }

        if (value.Reparameterize.HasValue)
        {
            writer.WritePropertyName("Reparameterize");
            writer.WriteValue(value.Reparameterize.Value);
        }

        if (value.ExpressionSpecified)
        {
            writer.WritePropertyName("Expression");
            if (value.Expression == null)
            {
                writer.WriteNull();
            }
            else
            {
                writer.WriteValue(value.Expression);
            }
        }

        writer.WriteEndObject();
    }
}
