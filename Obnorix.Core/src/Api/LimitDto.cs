/*
 * Immutable record of a limit: kind, target, optional minutes and bedtime.
 */
namespace Obnorix.Core.Api
{
    public sealed record LimitDto(string Kind, string Target, int? DailyMinutes, string? BedtimeStart, string? BedtimeEnd);
}
