using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenneNo.Services;

/// <summary>
/// The one JSON setting of the launcher: web defaults (camelCase, any case on reading), enums as names.
/// </summary>
public static class Json
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
