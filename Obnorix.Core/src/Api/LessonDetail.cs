/*
 * Immutable lesson record whose content URL, body and duration may be null.
 */
namespace Obnorix.Core.Api;

public sealed record LessonDetail(
    long Id,
    string TitleAr,
    string TitleEn,
    string Type,
    string? ContentUrl,
    string? Body,
    int? DurationSeconds,
    double MinWatchRatio,
    long UnitId);
