/*
 * Immutable records for pairing a device and describing lock-screen schedules; a pairing response
 * returns a token, device and student details and an optional public key.
 */
namespace Obnorix.Core.Api;

// ----- Pairing -----
public sealed record PairRequest(string Code, string Platform, string DeviceUid, string? Name, string AppVersion);

public sealed record DeviceInfo(long Id, string Platform, string DeviceUid, string? Name);
public sealed record StudentInfo(long Id, string? Name);

public sealed record PairResponse(string Token, DeviceInfo Device, StudentInfo Student, string? PublicKey);

// ----- Lock screen -----
public sealed record ScheduleWindow(List<int> Days, string Start, string End);
