using Obnorix.Core.Api;
using Obnorix.Core.Ipc;
using Obnorix.Core.Security;

namespace Obnorix.StudentApp.Services;

/// <summary>State reported by the service.
/// The API client is built once the service reports a device pairing and rebuilt only when the key changes.</summary>
public sealed class AppSession
{
    public LockState? State { get; private set; }

    private ObnorixApiClient? _api;
    private string? _apiKey;

    public ObnorixApiClient Api => _api ?? throw new InvalidOperationException("Not paired.");

    public bool HasApi => _api != null;

    public void Update(LockState state)
    {
        State = state;
        // Pairing identity is the base URL and token together; either one changing forces a new
        // client.
        var key = state.ApiBaseUrl + "|" + state.ApiToken;

        // Without both values the device counts as unpaired and Api throws until a later state
        // supplies them.
        if (state.ApiToken == null || state.ApiBaseUrl == null)
        {
            _api = null;
            _apiKey = null;
            return;
        }
        if (key != _apiKey)
        {
            // One client per pairing, never one per request.
            var http = new System.Net.Http.HttpClient
            {
                BaseAddress = new Uri(state.ApiBaseUrl),
                Timeout = TimeSpan.FromSeconds(60),
            };
            _api = new ObnorixApiClient(http, state.ApiToken);
            _apiKey = key;
        }
    }

    /// <summary>A playback ticket is only usable if the school signed it with the public key this device is paired with.</summary>
    public bool IsValidTicket(PlaybackTicket ticket)
    {
        // No public key means no pairing to check against, so every ticket is refused.
        var key = State?.PublicKey;
        if (key == null) return false;
        try
        {
            // Verification covers signature, the "playback" purpose, expiry at the current UTC
            // time and binding to this device's id.
            var claims = TokenVerifier.FromBase64(key, "mivevia")
                .Verify(ticket.Ticket, "playback", DateTimeOffset.UtcNow, State!.DeviceUid);
            // The claims must also name the same video and provider as the ticket, so a valid
            // ticket cannot be reused for another video.
            return claims != null
                && claims.GetString("external_id") == ticket.ExternalId
                && claims.GetString("provider") == ticket.Provider;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return false; }
    }
}
