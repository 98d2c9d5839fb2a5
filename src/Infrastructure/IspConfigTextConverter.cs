using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;

/// <summary>
/// Reads a JSON member as the text ISPConfig sent, whatever JSON type the
/// panel gave it. A panel that emits a column as a number is still a
/// successful reply, and tolerating that keeps the wire tolerant exactly where
/// it needs to be: at the boundary, not in the domain.
/// </summary>
internal sealed class IspConfigTextConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A number keeps its raw digits from ValueSpan, so 1.50 reads as "1.50", not reformatted.
        // Flags become "True" or "False", which never equal "y". Arrays and objects fail the whole
        // reply.
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => Encoding.UTF8.GetString(reader.ValueSpan),
            JsonTokenType.True => bool.TrueString,
            JsonTokenType.False => bool.FalseString,
            _ => throw new JsonException("The member is not a text, a number or a flag."),
        };
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}
