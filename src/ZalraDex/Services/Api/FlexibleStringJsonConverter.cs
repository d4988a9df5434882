using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalraDex.Services.Api;

/// <summary>
/// Accepts any JSON scalar (string / number / bool) and yields it as a string,
/// or null for JSON null tokens.
/// </summary>
public sealed class FlexibleStringJsonConverter : JsonConverter<string?>
{
    /// <summary>
    /// Non-string tokens come back as their JSON text: 42 gives "42", true gives "true", and an
    /// object gives its raw JSON.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            return reader.GetString();
        }
        using var doc = JsonDocument.ParseValue(ref reader);
        var el = doc.RootElement;
        return el.ToString();
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}
