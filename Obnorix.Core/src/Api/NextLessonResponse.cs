/*
 * Response holding a nullable next-lesson summary plus a message string.
 */
namespace Obnorix.Core.Api;

public sealed record NextLesson(long Id, string TitleAr, string TitleEn, string Type, long UnitId);

public sealed record NextLessonResponse(NextLesson? Lesson, string Message);
