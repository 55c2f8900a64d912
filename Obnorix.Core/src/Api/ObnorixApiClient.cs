/*
 * Turns each device, learning, video and app-update endpoint into one typed async call over a
 * caller-supplied HttpClient. Most public methods pass a method, a relative path and an optional
 * body to SendAsync. SendAsync builds the request through Build, sends it, checks the status with
 * EnsureSuccess and reads the JSON reply with the shared ObnorixJson options. TutorAsync uses the
 * same Build and EnsureSuccess but hands the response stream to SseParser. Token is read each time
 * a request is built, so changing it affects only later calls.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Obnorix.Core.Api;

/// <summary>Typed client for the device API.</summary>
public sealed class ObnorixApiClient
{
    /// <summary>
    /// The caller's client; paths are relative, so it needs a BaseAddress.
    /// </summary>
    private readonly HttpClient _http;

    public ObnorixApiClient(HttpClient http, string? token = null)
    {
        _http = http;
        // This changes the shared client's default headers, so every request it sends asks for
        // JSON unless the request sets its own Accept.
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        Token = token;
    }

    /// <summary>
    /// When null, Build sends no Authorization header; otherwise every later request carries it as
    /// a bearer token.
    /// </summary>
    public string? Token { get; set; }

    public Task<PairResponse> PairAsync(PairRequest request, CancellationToken ct = default)
        => SendAsync<PairResponse>(HttpMethod.Post, "device/pair", request, ct);

    public Task<DeviceConfig> ConfigAsync(CancellationToken ct = default)
        => SendAsync<DeviceConfig>(HttpMethod.Get, "device/config", null, ct);

    public Task<ServerTimeResponse> HeartbeatAsync(string appVersion, CancellationToken ct = default)
        => SendAsync<ServerTimeResponse>(HttpMethod.Post, "device/heartbeat", new { appVersion }, ct);

    public Task<UnlockTokenResponse> UnlockTokenAsync(CancellationToken ct = default)
        => SendAsync<UnlockTokenResponse>(HttpMethod.Get, "device/unlock-token", null, ct);

    public Task<JsonElement> UploadUsageAsync(UsageBatch batch, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "device/usage", batch, ct);

    public Task<JsonElement> UploadEventsAsync(DeviceEventsBatch batch, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "device/events", batch, ct);

    /// <summary>
    /// Only version passes through Uri.EscapeDataString; platform and channel are inserted as
    /// given.
    /// </summary>
    public Task<AppUpdateInfo> AppUpdateAsync(string platform, string channel, string version, CancellationToken ct = default)
        => SendAsync<AppUpdateInfo>(HttpMethod.Get,
            $"app-updates/{platform}?channel={channel}&version={Uri.EscapeDataString(version)}", null, ct);

    // ---- Student learning API ----
    public Task<SubjectsResponse> SubjectsAsync(CancellationToken ct = default)
        => SendAsync<SubjectsResponse>(HttpMethod.Get, "student/subjects", null, ct);

    public Task<NextLessonResponse> NextLessonAsync(CancellationToken ct = default)
        => SendAsync<NextLessonResponse>(HttpMethod.Get, "student/next-lesson", null, ct);

    public Task<LessonResponse> LessonAsync(long id, CancellationToken ct = default)
        => SendAsync<LessonResponse>(HttpMethod.Get, $"student/lessons/{id}", null, ct);

    public Task<ProgressResponse> RecordProgressAsync(long lessonId, ProgressRequest request, CancellationToken ct = default)
        => SendAsync<ProgressResponse>(HttpMethod.Post, $"student/lessons/{lessonId}/progress", request, ct);

    public Task<StartExamResponse> StartExamAsync(long examId, CancellationToken ct = default)
        => SendAsync<StartExamResponse>(HttpMethod.Post, $"student/exams/{examId}/attempts", null, ct);

    public Task<SubmitResponse> SubmitAttemptAsync(long attemptId, SubmitRequest request, CancellationToken ct = default)
        => SendAsync<SubmitResponse>(HttpMethod.Post, $"student/attempts/{attemptId}/submit", request, ct);

    public Task<AttemptResponse> AttemptAsync(long attemptId, CancellationToken ct = default)
        => SendAsync<AttemptResponse>(HttpMethod.Get, $"student/attempts/{attemptId}", null, ct);

    public Task<LevelOverview> LevelExamsAsync(CancellationToken ct = default)
        => SendAsync<LevelOverview>(HttpMethod.Get, "student/level-exams", null, ct);

    public Task<StartExamResponse> StartLevelExamAsync(string subjectCode, CancellationToken ct = default)
        => SendAsync<StartExamResponse>(HttpMethod.Post, $"student/level-exams/{Uri.EscapeDataString(subjectCode)}/attempts", null, ct);

    public Task<SubmitResponse> SubmitLevelAttemptAsync(long attemptId, SubmitRequest request, CancellationToken ct = default)
        => SendAsync<SubmitResponse>(HttpMethod.Post, $"student/level-attempts/{attemptId}/submit", request, ct);

    /// <summary>
    /// Sends an empty JSON object as the body, unlike the body-less POSTs such as StartExamAsync.
    /// </summary>
    public Task<JsonElement> CompleteRemediationAsync(long itemId, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"student/remediation/items/{itemId}/complete", new { }, ct);

    // ---- Video library + tutor ----
    public Task<CatalogResponse> VideosAsync(long? subjectId = null, int page = 1, CancellationToken ct = default)
        => SendAsync<CatalogResponse>(HttpMethod.Get, $"student/videos?page={page}" + (subjectId is null ? "" : $"&subject_id={subjectId}"), null, ct);

    public Task<PlaybackTicket> PlayVideoAsync(long videoId, CancellationToken ct = default)
        => SendAsync<PlaybackTicket>(HttpMethod.Post, $"student/videos/{videoId}/play", null, ct);

    public Task<JsonElement> RequestVideoAsync(VideoRequestBody body, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "student/video-requests", body, ct);

    /// <summary>
    /// The query is escaped, so "a b&amp;c" becomes "a%20b%26c" and cannot add query parameters.
    /// </summary>
    public Task<SearchResponse> SearchVideosAsync(string query, long subjectId, CancellationToken ct = default)
        => SendAsync<SearchResponse>(HttpMethod.Get, $"student/video-search?q={Uri.EscapeDataString(query)}&subject_id={subjectId}", null, ct);

    /// <summary>Streams the tutor's reply for a lesson as server-sent events.</summary>
    public async IAsyncEnumerable<TutorEvent> TutorAsync(long lessonId, TutorRequestBody body,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Build adds the bearer token and JSON body; only the Accept header is then replaced with
        // the event-stream type.
        using var request = Build(HttpMethod.Post, $"student/lessons/{lessonId}/tutor", body);
        request.Headers.Accept.Clear();
        request.Headers.Accept.ParseAdd("text/event-stream");

        // ResponseHeadersRead returns once headers arrive, so events can be read as the server
        // sends them instead of after the whole body is buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A failing status throws here, before any event is yielded.
        await EnsureSuccess(response, ct);

        // These using declarations keep the request, response, stream and reader open until
        // enumeration ends or the consumer disposes the enumerator.
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        await foreach (var ev in SseParser.ReadAsync(reader, ct))
            yield return ev;
    }

    /// <summary>
    /// The returned message is owned by the caller, which disposes it. Serializing with
    /// body.GetType() writes the runtime type's properties, so anonymous bodies like new {
    /// appVersion } are sent in full rather than as a plain object.
    /// </summary>
    private HttpRequestMessage Build(HttpMethod method, string path, object? body)
    {
        var request = new HttpRequestMessage(method, path);
        if (Token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: ObnorixJson.Options);
        return request;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = Build(method, path, body);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccess(response, ct);
        // A reply whose JSON is literally null comes back as null despite the non-nullable return
        // type.
        return (await response.Content.ReadFromJsonAsync<T>(ObnorixJson.Options, ct))!;
    }

    /// <summary>
    /// Returns quietly on any 2xx status; otherwise throws ApiException with the status code and
    /// the most specific message it can find.
    /// </summary>
    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        var body = await response.Content.ReadAsStringAsync(ct);
        // Example: a 422 with body {"message":"Invalid code"} throws "Invalid code", while a 500
        // with an HTML body falls back to a reason phrase such as "Internal Server Error".
        var message = response.ReasonPhrase ?? "Request failed";
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which is caught below, so
            // the fallback message stays.
            using var doc = JsonDocument.Parse(body);
            // The message is taken only from an object root with a string message, so
            // {"message":42} or an array root keep the fallback.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                message = m.GetString()!;
        }
        catch (JsonException)
        {
            // Not a JSON error envelope; use the reason phrase.
        }

        throw new ApiException(response.StatusCode, message);
    }
}
