using System.Text.Json;

namespace Obnorix.Core;

/// <summary>The one set of JSON options for the HTTP API and the lock pipe: snake_case property
/// names on the wire; dictionary keys (process names, answer pairs) are left as they are.</summary>
public static class ObnorixJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static T? Deserialize<T>(JsonElement element) => element.Deserialize<T>(Options);
}
