// Stand-in for the school server: the HTTP API that ObnorixApiClient calls, answered from school.json
// and from what the stand-in stores while it runs. Not the real server.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Obnorix.Core;
using Obnorix.Core.Api;
using Obnorix.Core.Progress;

namespace Obnorix.Stubs;

public sealed class SchoolServer(SchoolData data, string baseUrl)
{
    private const int PageSize = 10;
    private readonly object _gate = new();
    private readonly SigningKey _key = new();
    private readonly Dictionary<string, DeviceInfo> _devices = [];          // token → device
    private readonly Dictionary<string, UnlockDto> _unlocks = [];           // device uid → last unlock
    private readonly Dictionary<long, LessonProgress> _progress = [];
    private readonly Dictionary<long, Attempt> _attempts = [];
    private readonly List<VideoRequestBody> _videoRequests = [];

    private static IResult Json(object? value, int status = 200) => Results.Json(value, ObnorixJson.Options, statusCode: status);
    private static IResult Error(HttpStatusCode status, string message) => Json(new { message }, (int)status);

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/api");
        api.MapPost("/device/pair", Pair);
        var device = api.MapGroup("").AddEndpointFilter(RequireToken);
        device.MapGet("/device/config", (HttpContext c) => Json(Config(Device(c))));
        device.MapGet("/device/unlock-token", (HttpContext c) => Json(new UnlockTokenResponse(Unlock(Device(c)), DateTimeOffset.UtcNow)));
        var student = device.MapGroup("/student");
        student.MapGet("/subjects", () => Json(new SubjectsResponse(Subjects())));
        student.MapGet("/next-lesson", () => Json(NextLesson()));
        student.MapGet("/lessons/{id:long}", (long id) => Lesson(id));
        student.MapPost("/lessons/{id:long}/progress", (long id, ProgressRequest body) => RecordProgress(id, body));
        student.MapPost("/exams/{id:long}/attempts", (HttpContext c, long id) => StartExam(Device(c), id, null));
        student.MapPost("/attempts/{id:long}/submit", (HttpContext c, long id, SubmitRequest body) => Submit(Device(c), id, body, level: false));
        student.MapGet("/attempts/{id:long}", (HttpContext c, long id) => ReadAttempt(Device(c), id));
        student.MapGet("/level-exams", () => Json(LevelOverview()));
        student.MapPost("/level-exams/{code}/attempts", (HttpContext c, string code) => StartLevelExam(Device(c), code));
        student.MapPost("/level-attempts/{id:long}/submit", (HttpContext c, long id, SubmitRequest body) => Submit(Device(c), id, body, level: true));
        student.MapPost("/remediation/items/{id:long}/complete", (long id) => CompleteItem(id));
        student.MapGet("/videos", (int? page, long? subject_id) => Json(Catalog(page ?? 1, subject_id)));
        student.MapPost("/videos/{id:long}/play", (HttpContext c, long id) => Play(Device(c), id));
        student.MapPost("/video-requests", (VideoRequestBody body) => { lock (_gate) _videoRequests.Add(body); return Json(new { status = "pending" }, 201); });
        student.MapGet("/video-search", (string? q, long? subject_id) => Json(new SearchResponse(data.Videos
            .Where(v => v.SubjectId == subject_id && !string.IsNullOrWhiteSpace(q) && v.Title.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)).ToList())));
        student.MapPost("/lessons/{id:long}/tutor", (HttpContext c, long id, TutorRequestBody body) => TutorAsync(c, id, body));
        app.MapGet("/play/{id:long}", (long id) => PlayPage(id));
    }

    // ---- Device ----

    private IResult Pair(PairRequest request)
    {
        if (!string.Equals(request.Code?.Trim(), data.PairingCode, StringComparison.OrdinalIgnoreCase))
            return Error(HttpStatusCode.UnprocessableEntity, "رمز الربط غير صحيح أو منتهي الصلاحية.");
        var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        lock (_gate)
        {
            var device = new DeviceInfo(_devices.Count + 1, request.Platform, request.DeviceUid, request.Name);
            _devices[token] = device;
            return Json(new PairResponse(token, device, data.Student, _key.PublicKey));
        }
    }

    private async ValueTask<object?> RequireToken(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        DeviceInfo? device;
        lock (_gate) _devices.TryGetValue(header.StartsWith("Bearer ") ? header[7..] : "", out device);
        if (device is null) return Error(HttpStatusCode.Unauthorized, "Unauthenticated.");
        context.HttpContext.Items["device"] = device;
        return await next(context);
    }

    private static DeviceInfo Device(HttpContext context) => (DeviceInfo)context.Items["device"]!;

    private UnlockDto? Unlock(DeviceInfo device)
    {
        lock (_gate) return _unlocks.TryGetValue(device.DeviceUid, out var u) && u.ExpiresAt > DateTimeOffset.UtcNow ? u : null;
    }

    private DeviceConfig Config(DeviceInfo device) => new(DateTimeOffset.UtcNow, _key.PublicKey, device, data.Policy,
        data.AllowedApps, data.Limits, data.AppCategories, data.AllowedSites, Unlock(device), data.LocalTimezone);

    // ---- Lessons and progress ----

    private LessonProgress Progress(long lessonId)
    {
        lock (_gate)
        {
            if (!_progress.TryGetValue(lessonId, out var p)) _progress[lessonId] = p = new LessonProgress();
            return p;
        }
    }

    /// <summary>The length of the union of the segments, in whole seconds.</summary>
    private static int Covered(IEnumerable<double[]> segments)
    {
        double total = 0, end = double.MinValue;
        foreach (var s in segments.Where(s => s.Length >= 2 && s[1] > s[0]).OrderBy(s => s[0]))
        {
            if (s[1] <= end) continue;
            total += s[1] - Math.Max(s[0], end);
            end = s[1];
        }
        return (int)Math.Round(total);
    }

    private ProgressDto ProgressOf(LessonData lesson)
    {
        var p = Progress(lesson.Id);
        lock (_gate) return new ProgressDto(Covered(p.Segments), lesson.DurationSeconds ?? p.PostedDuration, p.CompletedAt);
    }

    private List<SubjectDto> Subjects() => data.Subjects.Select(s => new SubjectDto(s.Id, s.Code, s.NameAr, s.NameEn,
        s.Units.Select(u => new UnitDto(u.Id, u.TitleAr, u.TitleEn, u.Lessons.Select(l =>
        {
            var p = ProgressOf(l);
            return new LessonSummary(l.Id, l.TitleAr, l.TitleEn, l.Type, l.DurationSeconds, l.ExamId, p.CoveredSeconds, p.CompletedAt is not null);
        }).ToList())).ToList())).ToList();

    private NextLessonResponse NextLesson()
    {
        var next = data.Lessons().FirstOrDefault(x => ProgressOf(x.Lesson).CompletedAt is null);
        return next.Lesson is { } l
            ? new NextLessonResponse(new NextLesson(l.Id, l.TitleAr, l.TitleEn, l.Type, next.Unit.Id), "تابع من حيث توقفت: درس واحد اليوم يقربك من هدفك.")
            : new NextLessonResponse(null, "أنهيت كل الدروس! راجع ما تعلمته أو شاهد فيديو من المكتبة.");
    }

    private IResult Lesson(long id)
    {
        var (_, unit, l) = data.Lessons().FirstOrDefault(x => x.Lesson.Id == id);
        if (l is null) return Error(HttpStatusCode.NotFound, "الدرس غير موجود.");
        // A lesson with no length counts as completed once it is opened.
        if (l.DurationSeconds is null) { var p = Progress(id); lock (_gate) p.CompletedAt ??= DateTimeOffset.UtcNow; }
        var progress = ProgressOf(l);
        var exam = data.Exams.FirstOrDefault(e => e.Id == l.ExamId);
        return Json(new LessonResponse(
            new LessonDetail(l.Id, l.TitleAr, l.TitleEn, l.Type, l.ContentUrl, l.Body, l.DurationSeconds, l.MinWatchRatio, unit.Id),
            data.Videos.FirstOrDefault(v => v.Id == l.VideoId),
            exam is null ? null : new ExamInfo(exam.Id, exam.LessonId, exam.Title, exam.Questions.Count, exam.PassMark, exam.TimeLimitSeconds),
            progress,
            l.AiAssets,
            l.Activity is { } a
                ? new InteractiveDto("quiz", true, a.Title, $"{baseUrl}/play/{l.Id}", null, progress.CompletedAt is not null, false, null)
                : null));
    }

    private IResult RecordProgress(long id, ProgressRequest request)
    {
        var l = data.Lesson(id);
        if (l is null) return Error(HttpStatusCode.NotFound, "الدرس غير موجود.");
        var p = Progress(id);
        lock (_gate)
        {
            p.Segments.AddRange(request.Segments.Where(s => s.Length >= 2));
            if (request.DurationSeconds is > 0) p.PostedDuration = request.DurationSeconds;
            var duration = l.DurationSeconds ?? p.PostedDuration;
            var ratio = l.MinWatchRatio > 0 ? l.MinWatchRatio : WatchTracker.DefaultRequiredRatio;
            if (duration is > 0 && Covered(p.Segments) >= ratio * duration) p.CompletedAt ??= DateTimeOffset.UtcNow;
        }
        return Json(new ProgressResponse(ProgressOf(l)));
    }

    // ---- Exams ----

    private IResult StartExam(DeviceInfo device, long examId, string? levelSubject)
    {
        var exam = data.Exams.FirstOrDefault(e => e.Id == examId);
        if (exam is null) return Error(HttpStatusCode.NotFound, "الاختبار غير موجود.");
        var now = DateTimeOffset.UtcNow;
        Attempt attempt;
        lock (_gate)
        {
            attempt = new Attempt
            {
                Id = _attempts.Count + 1, Exam = exam, DeviceUid = device.DeviceUid, LevelSubject = levelSubject,
                StartedAt = now, ExpiresAt = now.AddSeconds(exam.TimeLimitSeconds ?? 86400),
            };
            _attempts[attempt.Id] = attempt;
        }
        // The questions go out without their keys.
        return Json(new StartExamResponse(new AttemptInfo(attempt.Id, exam.Id, attempt.StartedAt, attempt.ExpiresAt), exam.TimeLimitSeconds,
            exam.Questions.Select(q => new ExamQuestion(q.Id, q.Type, q.Body, q.Options, q.ImageUrl, q.AudioUrl, q.Matches)).ToList()));
    }

    private IResult StartLevelExam(DeviceInfo device, string code)
    {
        var subject = data.Level.Subjects.FirstOrDefault(s => s.SubjectCode == code);
        return subject is null ? Error(HttpStatusCode.NotFound, "لا يوجد امتحان مستوى لهذه المادة.") : StartExam(device, subject.ExamId, code);
    }

    private static bool IsCorrect(AnswerDto key, AnswerDto? a) => a is not null && key switch
    {
        { OptionId: { } id } => a.OptionId == id,
        { Numeric: { } n } => a.Numeric is { } v && Math.Abs(v - n) < 1e-6,
        { OptionIds: { } ids } => a.OptionIds is { } got && got.Order().SequenceEqual(ids.Order()),
        { Text: { } t } => string.Equals(a.Text?.Trim(), t.Trim(), StringComparison.OrdinalIgnoreCase),
        { Order: { } order } => a.Order is { } got && got.SequenceEqual(order),
        { Pairs: { } pairs } => a.Pairs is { } got && got.Count == pairs.Count && pairs.All(kv => got.TryGetValue(kv.Key, out var v) && v == kv.Value),
        _ => false,
    };

    /// <summary>An answer in words, whatever its shape.</summary>
    private static string? Describe(QuestionData q, AnswerDto? a)
    {
        string Body(long id) => q.Options.Concat(q.Matches ?? []).FirstOrDefault(o => o.Id == id)?.Body ?? id.ToString();
        return a switch
        {
            { OptionId: { } id } => Body(id),
            { Numeric: { } n } => n.ToString(System.Globalization.CultureInfo.InvariantCulture),
            { OptionIds.Count: > 0 } => string.Join("، ", a.OptionIds.Select(Body)),
            { Text: { Length: > 0 } t } => t,
            { Order.Count: > 0 } => string.Join(" ← ", a.Order.Select(Body)),
            { Pairs.Count: > 0 } => string.Join("، ", a.Pairs.Select(kv => Body(long.Parse(kv.Key)) + " → " + Body(kv.Value))),
            _ => null,
        };
    }

    /// <summary>The AI explanation is not ready at hand-in; ReadAttempt adds it.</summary>
    private static AnswerResult Grade(QuestionData q, AnswerDto? a)
        => new(q.Id, q.Body, IsCorrect(q.Key, a), a?.OptionId, a?.Numeric,
            q.Key.OptionId is { } id ? [id] : q.Key.OptionIds ?? [], q.Key.Numeric, q.Explanation, null,
            Describe(q, a), Describe(q, q.Key));

    private IResult Submit(DeviceInfo device, long attemptId, SubmitRequest request, bool level)
    {
        lock (_gate)
        {
            if (!_attempts.TryGetValue(attemptId, out var attempt) || attempt.DeviceUid != device.DeviceUid || (attempt.LevelSubject is not null) != level)
                return Error(HttpStatusCode.NotFound, "المحاولة غير موجودة.");
            if (attempt.Result is not null) return Error(HttpStatusCode.Conflict, "سُلّمت هذه المحاولة من قبل.");
            var answers = attempt.Exam.Questions.Select(q => Grade(q, request.Answers.FirstOrDefault(a => a.QuestionId == q.Id))).ToList();
            double score = Math.Round(100.0 * answers.Count(a => a.IsCorrect == true) / Math.Max(1, answers.Count), 1);
            bool passed = score >= (attempt.Exam.PassMark ?? data.Policy.PassMark);
            attempt.Result = new ExamResult(attempt.Id, score, passed, answers);

            UnlockGrantInfo? unlock = null;
            if (level) Assess(attempt.LevelSubject!, score);
            else if (passed)
            {
                var expires = DateTimeOffset.UtcNow.AddMinutes(data.Policy.UnlockMinutes);
                var token = _key.Sign(new()
                {
                    ["typ"] = "unlock", ["sub"] = data.Student.Id.ToString(), ["dev"] = device.DeviceUid, ["jti"] = Guid.NewGuid().ToString(),
                    ["nbf"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["exp"] = expires.ToUnixTimeSeconds(),
                });
                _unlocks[device.DeviceUid] = new UnlockDto(token, expires, "exam_passed");
                unlock = new UnlockGrantInfo(expires);
            }
            return Json(new SubmitResponse(attempt.Result, unlock!));
        }
    }

    /// <summary>Read again, a handed-in attempt carries the explanation of each wrong answer.</summary>
    private IResult ReadAttempt(DeviceInfo device, long attemptId)
    {
        lock (_gate)
        {
            if (!_attempts.TryGetValue(attemptId, out var attempt) || attempt.DeviceUid != device.DeviceUid || attempt.Result is not { } result)
                return Error(HttpStatusCode.NotFound, "المحاولة غير موجودة.");
            var answers = attempt.Exam.Questions.Select(q =>
            {
                var given = result.Answers.First(a => a.QuestionId == q.Id);
                return given with { AiExplanation = given.IsCorrect == true ? null : $"الإجابة الصحيحة هي «{given.CorrectAnswer}». {q.Explanation}" };
            }).ToList();
            return Json(new AttemptResponse(result with { Answers = answers }));
        }
    }

    // ---- Level exams and remediation ----

    /// <summary>The assessed grade follows the score: the grades are spread evenly over 0–100.</summary>
    private void Assess(string subjectCode, double score)
    {
        var subject = data.Level.Subjects.First(s => s.SubjectCode == subjectCode);
        var grades = data.Level.Grades;
        subject.AssessedGrade = grades[Math.Min(grades.Count - 1, (int)(score / 100 * grades.Count))];
        subject.Status = "assessed";
        subject.RetestAvailable = false;
    }

    private LevelOverview LevelOverview()
    {
        lock (_gate)
            return new LevelOverview(data.Level.SchoolGrade, data.Level.Subjects.Select(s =>
            {
                var subject = data.Subjects.FirstOrDefault(x => x.Code == s.SubjectCode);
                var item = s.ItemsDone < s.Items.Count ? s.Items[s.ItemsDone] : null;
                var lesson = item is null ? null : data.Lesson(item.LessonId);
                var today = item is null || lesson is null ? null : new LevelToday(item.ItemId, item.LessonId, s.SubjectCode, lesson.TitleAr, lesson.TitleEn,
                    item.SkillNameAr, item.SkillNameEn, DateTime.Today.ToString("yyyy-MM-dd"));
                return new LevelSubject(s.SubjectCode, subject?.NameAr ?? s.SubjectCode, subject?.NameEn ?? s.SubjectCode, s.Status,
                    s.AssessedGrade!, s.RetestAvailable, s.WeakSkills,
                    s.AssessedGrade is null ? null! : new LevelPlan(s.PlanId, s.StartsOn, s.EndsOn, s.Items.Count, s.ItemsDone, today!));
            }).ToList());
    }

    private IResult CompleteItem(long itemId)
    {
        lock (_gate)
        {
            var subject = data.Level.Subjects.FirstOrDefault(s => s.ItemsDone < s.Items.Count && s.Items[s.ItemsDone].ItemId == itemId);
            if (subject is null) return Error(HttpStatusCode.NotFound, "هذا العنصر ليس عنصر اليوم.");
            subject.ItemsDone++;
            return Json(new { items_done = subject.ItemsDone });
        }
    }

    // ---- Videos ----

    private CatalogResponse Catalog(int page, long? subjectId)
    {
        var videos = data.Videos.Where(v => subjectId is null || v.SubjectId == subjectId).ToList();
        int last = Math.Max(1, (videos.Count + PageSize - 1) / PageSize);
        page = Math.Clamp(page, 1, last);
        return new CatalogResponse(new VideosPage(videos.Skip((page - 1) * PageSize).Take(PageSize).ToList(), page, last));
    }

    private IResult Play(DeviceInfo device, long videoId)
    {
        var video = data.Videos.FirstOrDefault(v => v.Id == videoId);
        if (video is null) return Error(HttpStatusCode.NotFound, "الفيديو غير موجود.");
        var expires = DateTimeOffset.UtcNow.AddHours(2);
        var ticket = _key.Sign(new()
        {
            ["typ"] = "playback", ["dev"] = device.DeviceUid, ["external_id"] = video.ExternalId, ["provider"] = video.Provider,
            ["exp"] = expires.ToUnixTimeSeconds(),
        });
        var embed = video.Provider == "vimeo" ? $"https://player.vimeo.com/video/{video.ExternalId}" : $"https://www.youtube.com/embed/{video.ExternalId}";
        return Json(new PlaybackTicket(ticket, video.Provider, video.ExternalId, embed, video.DurationSeconds, video.LessonId, expires));
    }

    // ---- Tutor ----

    private static readonly Regex Tags = new("<[^>]+>");
    private static readonly Regex Sentences = new(@"(?<=[.!?؟])\s+|\n+");
    private static readonly Regex Words = new(@"[\p{L}\p{N}]{3,}");

    /// <summary>Streams the sentences of the lesson's body and summary that share a word with the question.</summary>
    private async Task TutorAsync(HttpContext context, long lessonId, TutorRequestBody body)
    {
        var lesson = data.Lesson(lessonId);
        if (lesson is null) { context.Response.StatusCode = 404; return; }
        var asked = Words.Matches(body.Message).Select(m => m.Value.ToLowerInvariant()).ToHashSet();
        var text = Tags.Replace(lesson.Body ?? "", " ") + "\n" + lesson.AiAssets.Summary;
        var found = Sentences.Split(text).Select(s => s.Trim())
            .Where(s => s.Length > 0 && Words.Matches(s).Any(m => asked.Contains(m.Value.ToLowerInvariant())))
            .Distinct().ToList();
        var answer = found.Count > 0 ? string.Join(" ", found) : "لم أجد في هذا الدرس ما يجيب عن سؤالك. جرّب كلمات من الدرس نفسه.";

        context.Response.ContentType = "text/event-stream";
        async Task Send(string type, string payload)
        {
            await context.Response.WriteAsync($"event: {type}\ndata: {payload}\n\n");
            await context.Response.Body.FlushAsync();
        }
        await Send("session", JsonSerializer.Serialize(new { session_id = body.SessionId ?? Guid.NewGuid() }));
        foreach (Match word in Regex.Matches(answer, @"\S+\s*"))
            await Send("token", JsonSerializer.Serialize(word.Value));
    }

    // ---- Interactive activity ----

    private IResult PlayPage(long lessonId)
    {
        var activity = data.Lesson(lessonId)?.Activity;
        if (activity is null) return Results.NotFound();
        var choices = string.Concat(activity.Choices.Select((c, i) =>
            $"<button onclick=\"answer({i})\">{WebUtility.HtmlEncode(c)}</button>"));
        return Results.Content($$"""
            <!doctype html><html dir="rtl" lang="ar"><head><meta charset="utf-8"><title>{{WebUtility.HtmlEncode(activity.Title)}}</title>
            <style>body{font-family:'Segoe UI',Tahoma,sans-serif;font-size:20px;padding:32px}button{display:block;margin:10px 0;padding:10px 18px;font-size:18px}</style></head>
            <body><h2>{{WebUtility.HtmlEncode(activity.Title)}}</h2><p>{{WebUtility.HtmlEncode(activity.Question)}}</p>{{choices}}<p id="r"></p>
            <script>
              function answer(i) {
                const passed = i === {{activity.Answer}};
                document.getElementById('r').textContent = passed ? 'أحسنت! إجابة صحيحة.' : 'إجابة غير صحيحة.';
                window.chrome.webview.postMessage({ type: 'interactive', event: 'completed', completed: true, passed: passed, score: passed ? 100 : 0, unlocked: false });
              }
            </script></body></html>
            """, "text/html; charset=utf-8");
    }
}
