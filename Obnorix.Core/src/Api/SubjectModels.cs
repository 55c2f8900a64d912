/*
 * Positional records give the shapes of API payloads: a level overview nests subjects with weak
 * skills and a plan, while other responses wrap exam results, an unlock expiry and a paged video
 * list.
 */
using System;
using System.Collections.Generic;

namespace Obnorix.Core.Api;

public sealed record LevelPlan(long Id, string StartsOn, string EndsOn, int ItemsTotal, int ItemsDone, LevelToday Today);
/// <summary>
/// Record equality compares WeakSkills by list reference, so two subjects whose separate lists hold
/// equal skills are unequal.
/// </summary>
public sealed record LevelSubject(string SubjectCode, string NameAr, string NameEn, string Status, GradeSummary AssessedGrade, bool RetestAvailable, List<LevelSkill> WeakSkills, LevelPlan Plan);
public sealed record LevelOverview(GradeSummary SchoolGrade, List<LevelSubject> Subjects);
public sealed record UnlockGrantInfo(DateTimeOffset ExpiresAt);
public sealed record SubmitResponse(ExamResult Result, UnlockGrantInfo Unlock);
public sealed record AttemptResponse(ExamResult Result);
public sealed record VideosPage(List<ExternalVideoDto> Data, int CurrentPage, int LastPage);
public sealed record CatalogResponse(VideosPage Videos);
