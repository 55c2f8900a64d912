/*
 * Immutable records carry grade, skill, scheduled-lesson and exam-result data, with paired Arabic
 * and English text fields; a LevelSkill nests its GradeSummary, and an ExamResult holds one
 * AnswerResult per question.
 */
using System.Collections.Generic;

namespace Obnorix.Core.Api;

public sealed record GradeSummary(string Code, string Name, string NameAr, string NameEn);

public sealed record LevelSkill(long Id, string NameAr, string NameEn, GradeSummary Grade);

public sealed record LevelToday(long ItemId, long LessonId, string SubjectCode, string TitleAr, string TitleEn, string SkillNameAr, string SkillNameEn, string ScheduledOn);

/// <summary>
/// Record equality compares Answers by list reference, not contents, so two results with equal but
/// separate lists are unequal.
/// </summary>
public sealed record ExamResult(long AttemptId, double? Score, bool? Passed, List<AnswerResult> Answers, string? Message = null);

/// <summary>
/// YourAnswer and CorrectAnswer default to null when omitted.
/// </summary>
public sealed record AnswerResult(long QuestionId, string Question, bool? IsCorrect, long? SelectedOptionId, double? NumericAnswer, List<long> CorrectOptionIds, double? CorrectNumeric, string? Explanation, string? AiExplanation, string? YourAnswer = null, string? CorrectAnswer = null);
