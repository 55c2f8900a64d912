/*
 * Immutable records hold search results, playback ticket details, two request bodies and an event
 * name with its data, alongside an exception that carries an HTTP status code with its message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obnorix.Core.Api;

public sealed record SearchResponse(List<ExternalVideoDto> Videos);
/// <summary>
/// Duration and lesson id are nullable, so a ticket can omit either.
/// </summary>
public sealed record PlaybackTicket(string Ticket, string Provider, string ExternalId, string EmbedUrl, int? DurationSeconds, long? LessonId, DateTimeOffset ExpiresAt);
public sealed record VideoRequestBody(string Url, string? Note);
public sealed record TutorRequestBody(string Message, Guid? SessionId);
public sealed record TutorEvent(string Event, string Data);

public sealed class ApiException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, so Message returns it, while Status keeps the code
    /// for callers to inspect.
    /// </summary>
    public ApiException(HttpStatusCode status, string message) : base(message) => Status = status;
    public HttpStatusCode Status { get; }
}
