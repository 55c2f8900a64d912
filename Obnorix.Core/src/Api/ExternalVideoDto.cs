/*
 * Immutable external video record; the last three fields default to null when a caller omits them.
 */
namespace Obnorix.Core.Api;

public sealed record ExternalVideoDto(
    long Id,
    string Provider,
    string ExternalId,
    string Title,
    int? DurationSeconds,
    string? ThumbnailUrl,
    string? ChannelTitle = null,
    long? SubjectId = null,
    long? LessonId = null);
