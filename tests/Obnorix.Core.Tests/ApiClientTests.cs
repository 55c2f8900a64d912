using System.Net;
using System.Text;
using Obnorix.Core.Api;

namespace Obnorix.Core.Tests;

public class ApiClientTests
{
    private sealed class Handler(HttpStatusCode status, string reply, string mediaType = "application/json") : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string? Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request;
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, mediaType) };
        }
    }

    private static ObnorixApiClient Client(Handler handler)
        => new(new HttpClient(handler) { BaseAddress = new Uri("http://school.test/api/") }, "tok");

    [Fact]
    public async Task Pairing_sends_token_accept_and_snake_case_and_reads_snake_case()
    {
        var handler = new Handler(HttpStatusCode.OK,
            """{"token":"t2","device":{"id":5,"platform":"windows","device_uid":"dev-1","name":null},"student":{"id":7,"name":"Sara"},"public_key":"pk"}""");

        var reply = await Client(handler).PairAsync(new PairRequest("AB12-3456", "windows", "dev-1", null, "1.0"));

        Assert.Equal(HttpMethod.Post, handler.Request!.Method);
        Assert.Equal("http://school.test/api/device/pair", handler.Request.RequestUri!.ToString());
        Assert.Equal("Bearer tok", handler.Request.Headers.Authorization!.ToString());
        Assert.Contains(handler.Request.Headers.Accept, a => a.MediaType == "application/json");
        Assert.Contains("\"device_uid\":\"dev-1\"", handler.Body);
        Assert.Contains("\"app_version\":\"1.0\"", handler.Body);
        Assert.Equal(("t2", "dev-1", "Sara", "pk"), (reply.Token, reply.Device.DeviceUid, reply.Student.Name, reply.PublicKey));
    }

    [Fact]
    public async Task Lesson_reads_nested_snake_case_records()
    {
        var handler = new Handler(HttpStatusCode.OK, """
            {"lesson":{"id":3,"title_ar":"درس","title_en":"Lesson","type":"youtube","content_url":null,"body":null,
                       "duration_seconds":600,"min_watch_ratio":0.8,"unit_id":2},
             "external_video":{"id":9,"provider":"youtube","external_id":"abc","title":"t","duration_seconds":600,"thumbnail_url":null},
             "exam":{"id":4,"lesson_id":3,"title":"x","question_count":5,"pass_mark":60,"time_limit_seconds":300},
             "progress":{"covered_seconds":120,"duration_seconds":600,"completed_at":null},
             "ai_assets":{"summary":"s","key_points":["k"],"flashcards":[{"front":"f","back":"b"}]}}
            """);

        var lesson = await Client(handler).LessonAsync(3);

        Assert.Equal("http://school.test/api/student/lessons/3", handler.Request!.RequestUri!.ToString());
        Assert.Equal(("درس", 0.8, 2L), (lesson.Lesson.TitleAr, lesson.Lesson.MinWatchRatio, lesson.Lesson.UnitId));
        Assert.Equal("abc", lesson.ExternalVideo!.ExternalId);
        Assert.Equal(300, lesson.Exam!.TimeLimitSeconds);
        Assert.Equal(120, lesson.Progress.CoveredSeconds);
        Assert.Equal("b", lesson.AiAssets.Flashcards[0].Back);
        Assert.Null(lesson.Interactive);
    }

    [Fact]
    public async Task Exam_submit_sends_each_answer_shape_and_reads_the_result()
    {
        var handler = new Handler(HttpStatusCode.OK, """
            {"result":{"attempt_id":11,"score":100,"passed":true,"answers":[{"question_id":1,"question":"q","is_correct":true,
              "selected_option_id":2,"numeric_answer":null,"correct_option_ids":[2],"correct_numeric":null,"explanation":null,"ai_explanation":null}]},
             "unlock":{"expires_at":"2026-12-14T10:00:00+00:00"}}
            """);

        var reply = await Client(handler).SubmitAttemptAsync(11, new SubmitRequest(
        [
            new AnswerDto(1, 2, null),
            new AnswerDto(2, null, null, Text: "x"),
            new AnswerDto(3, null, null, Pairs: new() { ["10"] = 20 }),
        ]));

        Assert.Equal("http://school.test/api/student/attempts/11/submit", handler.Request!.RequestUri!.ToString());
        Assert.Contains("{\"question_id\":1,\"option_id\":2,", handler.Body);
        Assert.Contains("\"text\":\"x\"", handler.Body);
        Assert.Contains("\"pairs\":{\"10\":20}", handler.Body);
        Assert.Equal((11L, 100.0, true), (reply.Result.AttemptId, reply.Result.Score, reply.Result.Passed));
        Assert.Equal([2L], reply.Result.Answers[0].CorrectOptionIds);
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero), reply.Unlock.ExpiresAt);
    }

    [Fact]
    public async Task A_failed_call_throws_with_status_and_message_or_reason_phrase()
    {
        var json = await Assert.ThrowsAsync<ApiException>(() => Client(
            new Handler(HttpStatusCode.UnprocessableEntity, """{"message":"رمز غير صحيح"}""")).SubjectsAsync());
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "رمز غير صحيح"), (json.Status, json.Message));

        var html = await Assert.ThrowsAsync<ApiException>(() => Client(
            new Handler(HttpStatusCode.BadGateway, "<html>down</html>", "text/html")).ConfigAsync());
        Assert.Equal((HttpStatusCode.BadGateway, "Bad Gateway"), (html.Status, html.Message));
    }

    [Fact]
    public async Task Tutor_streams_events_and_asks_only_for_event_stream()
    {
        var handler = new Handler(HttpStatusCode.OK,
            "event: session\ndata: {\"session_id\":\"s1\"}\n\nevent: token\ndata: \"Hi\"\n\n", "text/event-stream");
        var events = new List<TutorEvent>();

        await foreach (var ev in Client(handler).TutorAsync(3, new TutorRequestBody("why?", null)))
            events.Add(ev);

        Assert.Equal([new TutorEvent("session", "{\"session_id\":\"s1\"}"), new TutorEvent("token", "\"Hi\"")], events);
        Assert.Equal(["text/event-stream"], handler.Request!.Headers.Accept.Select(a => a.MediaType));
        Assert.Contains("\"session_id\":null", handler.Body);
    }
}
