/*
 * Immutable exam record whose lesson link and numeric limits may be null.
 */
namespace Obnorix.Core.Api;

public sealed record ExamInfo(
    long Id, long? LessonId, string Title,
    int? QuestionCount, int? PassMark, int? TimeLimitSeconds);
