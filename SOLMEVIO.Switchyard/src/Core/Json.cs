/*
 * Holds one JsonSerializerOptions instance, built once, that writes indented camelCase JSON and
 * omits nulls, and reads leniently: it skips comments, allows trailing commas, matches property
 * names regardless of case and reads enums as camelCase strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SOLMEVIO.Switchyard.Core;

/// <summary>The one shared <see cref="JsonSerializerOptions"/>.</summary>
public static class Json
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create() => new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
