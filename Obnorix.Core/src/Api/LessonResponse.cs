/*
 * Immutable records define the lesson payload sent to clients and the progress report clients send
 * back, with the same progress record returned in both exchanges.
 */
namespace Obnorix.Core.Api;

public sealed record ProgressDto(int CoveredSeconds, int? DurationSeconds, DateTimeOffset? CompletedAt);

public sealed record Flashcard(string Front, string Back);

public sealed record AiAssets(string Summary, List<string> KeyPoints, List<Flashcard> Flashcards);

/// <summary>
/// Interactive has a default of null, so callers may leave it out when building a response.
/// </summary>
public sealed record LessonResponse(
    LessonDetail Lesson,
    ExternalVideoDto? ExternalVideo,
    ExamInfo? Exam,
    ProgressDto Progress,
    AiAssets AiAssets,
    InteractiveDto? Interactive = null);

public sealed record InteractiveDto(
    string Kind,
    bool Available,
    string? Title,
    string? LaunchUrl,
    string? Message,
    bool Completed,
    bool Passed,
    double? Score);

/// <summary>
/// The type does not fix the length of each segment array; any shape rules must be checked where
/// the request is handled.
/// </summary>
public sealed record ProgressRequest(List<double[]> Segments, int? DurationSeconds);

public sealed record ProgressResponse(ProgressDto Progress);
