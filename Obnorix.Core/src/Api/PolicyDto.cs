/*
 * Immutable record of unlock rules, schedule, feature toggles and PIN hash.
 */
namespace Obnorix.Core.Api
{
    public sealed record PolicyDto(bool IsActive, int LessonsPerUnlock, int PassMark, int UnlockMinutes, ScheduleDto Schedule, bool AiEnabled, bool FilteredSearchEnabled, string ParentPinHash);
}
