/*
 * Sealed positional records hold configuration, unlock, server time, update and usage data, with
 * init-only properties set through their constructors.
 */
namespace Obnorix.Core.Api;

public sealed record DeviceConfig(
    DateTimeOffset ServerTime,
    string PublicKey,
    DeviceInfo Device,
    PolicyDto Policy,
    List<string> AllowedApps,
    List<LimitDto> Limits,
    Dictionary<string,string> AppCategories,
    List<SiteDto> AllowedSites,
    UnlockDto? Unlock,
    string LocalTimezone);

public sealed record UnlockTokenResponse(UnlockDto? Unlock, DateTimeOffset ServerTime);

public sealed record ServerTimeResponse(DateTimeOffset ServerTime);

/// <summary>
/// Download, hash, size, signature and store fields are nullable, so readers must check them for
/// null.
/// </summary>
public sealed record AppUpdateInfo(
    string Version,
    string MinVersion,
    string Notes,
    bool UpdateAvailable,
    bool Required,
    string? DownloadUrl,
    string? Sha256,
    long? Size,
    string? Signature,
    string? StoreUrl);

/// <summary>
/// DateTimeOffset timestamps compare by UTC instant, so differing offsets do not change their
/// ordering.
/// </summary>
public sealed record UsageSessionDto(
    string AppId,
    string AppName,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int ForegroundSeconds,
    int OpenedCount);
