/*
 * Immutable records carrying usage sessions, device events and a subject tree over the API: each
 * subject nests units, each unit nests lesson summaries with Arabic and English titles and viewing
 * progress.
 */
namespace Obnorix.Core.Api;

public sealed record UsageBatch(Guid BatchId, List<UsageSessionDto> Sessions);
public sealed record DeviceEventDto(string Type, Dictionary<string, string> Payload, DateTimeOffset OccurredAt);
public sealed record DeviceEventsBatch(List<DeviceEventDto> Events);
/// <summary>
/// DurationSeconds and ExamId are nullable, so a lesson may have no length or no linked exam, while
/// CoveredSeconds and Completed are always present.
/// </summary>
public sealed record LessonSummary(
    long Id, string TitleAr, string TitleEn, string Type, int? DurationSeconds,
    long? ExamId, int CoveredSeconds, bool Completed);
public sealed record UnitDto(long Id, string TitleAr, string TitleEn, List<LessonSummary> Lessons);
public sealed record SubjectDto(long Id, string Code, string NameAr, string NameEn, List<UnitDto> Units);
public sealed record SubjectsResponse(List<SubjectDto> Subjects);
