using System.Text.Json;
using Obnorix.Core.Api;

namespace Obnorix.Core.Ipc;

/// <summary>Generic pipe reply envelope.</summary>
public sealed record PipeResponse(bool Ok, string? Error = null, JsonElement? Data = null)
{
    /// <summary>Deserialize the typed payload if present.</summary>
    public T? As<T>() => Data is { } d ? ObnorixJson.Deserialize<T>(d) : default;
}

/// <summary>Current device lock state.</summary>
public sealed record LockState(
    bool Paired,
    bool Locked,
    string? Reason,
    DateTimeOffset? Until,
    string? StudentName,
    string? ApiBaseUrl,
    string? ApiToken,
    string? PublicKey,
    string? DeviceUid,
    bool AiEnabled,
    bool FilteredSearchEnabled,
    bool HasParentPin,
    List<SiteDto> AllowedSites,
    bool NeedsRepair,
    DateTimeOffset? LastSync
);

/// <summary>Pair with the controller using a code.</summary>
public sealed record PairCommand(string Code);

/// <summary>Apply a PIN override window.</summary>
public sealed record PinOverrideCommand(string Pin, int Minutes);

/// <summary>A top-level Windows window (public for serializing reports).</summary>
public sealed record WindowInfo(int Pid, string Process);

/// <summary>Full telemetry from the kiosk agent to the service.</summary>
public sealed record AgentReport(WindowInfo? Foreground, double IdleSeconds, List<WindowInfo> Windows);
