using System.Text.Json;

namespace Obnorix.Core.Security;

/// <summary>The claims of a verified token; Payload is the whole decoded payload.</summary>
public sealed record TokenClaims(
    string Type, string? Subject, string? Device, string? Id,
    DateTimeOffset? NotBefore, DateTimeOffset? Expires, JsonElement Payload)
{
    /// <summary>A string claim of the payload, or null when it is absent or not a string.</summary>
    public string? GetString(string name) => TokenVerifier.Str(Payload, name);
}
