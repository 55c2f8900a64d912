/*
 * Declares immutable records that System.Text.Json maps to and from the exam service's JSON, with
 * snake_case keys bound per property through JsonPropertyName. Questions and their options arrive
 * inside StartExamResponse, and answers go back as AnswerDto entries inside SubmitRequest.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obnorix.Core.Api;

/// <summary>Client-side mirrors of the exam service's request and response models.
/// The System.Text.Json property names MUST match the service's wire JSON exactly.</summary>
public sealed record OptionDto(
    long Id,
    string Body,
    [property: JsonPropertyName("image_url")] string? ImageUrl = null);

public sealed record ExamQuestion(
    long Id,
    string Type,
    string Body,
    List<OptionDto> Options,
    [property: JsonPropertyName("image_url")] string? ImageUrl = null,
    [property: JsonPropertyName("audio_url")] string? AudioUrl = null,
    List<OptionDto>? Matches = null)
{
    /// <summary>
    /// A single shared set built with the default ordinal comparer, so a type such as "MCQ" counts
    /// as unknown.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownTypes = new HashSet<string>
    {
        "mcq", "true_false", "picture_choice", "numeric", "multiple", "fill", "order", "match",
    };

    /// <summary>
    /// JsonIgnore keeps these computed flags out of serialized output.
    /// </summary>
    [JsonIgnore]
    public bool IsPicture => Type == "picture_choice";

    [JsonIgnore]
    public bool IsKnown => KnownTypes.Contains(Type);
}

public sealed record AttemptInfo(
    long Id,
    [property: JsonPropertyName("exam_id")] long ExamId,
    [property: JsonPropertyName("started_at")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>
/// Untimed and YoungMode fall back to their false defaults when the JSON omits them.
/// </summary>
public sealed record StartExamResponse(
    AttemptInfo Attempt,
    [property: JsonPropertyName("time_limit_seconds")] int? TimeLimitSeconds,
    List<ExamQuestion> Questions,
    bool Untimed = false,
    [property: JsonPropertyName("young_mode")] bool YoungMode = false);

/// <summary>
/// Pairs uses string keys because JSON object keys are always strings.
/// </summary>
public sealed record AnswerDto(
    [property: JsonPropertyName("question_id")] long QuestionId,
    [property: JsonPropertyName("option_id")] long? OptionId,
    double? Numeric,
    [property: JsonPropertyName("option_ids")] List<long>? OptionIds = null,
    string? Text = null,
    List<long>? Order = null,
    Dictionary<string, long>? Pairs = null);

public sealed record SubmitRequest(List<AnswerDto> Answers);
