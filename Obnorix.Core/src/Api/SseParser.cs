using System.Runtime.CompilerServices;

namespace Obnorix.Core.Api;

/// <summary>
/// Incremental W3C-SSE parser. Pure — takes a TextReader, so it's unit-testable with a StringReader.
/// Lines accumulate until a blank line; `event:` sets the type (default "message"); `data:` lines accumulate (multiple data:
/// lines join with "\n"); ':' comment lines are ignored; other fields ignored. Per the SSE spec, CRLF input is handled.
/// </summary>
public static class SseParser
{
    public static async IAsyncEnumerable<TutorEvent> ReadAsync(TextReader reader, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var eventType = "message";
        var data = new List<string>();
        while (true)
        {
            string? line = await reader.ReadLineAsync(ct);
            if (line is null) // EOF — flush a trailing event without a terminating blank line (spec-lenient)
            {
                // At end of input the pending data is emitted even without a closing blank line,
                // and an event type with no data is dropped.
                if (data.Count > 0) yield return new TutorEvent(eventType, string.Join('\n', data));
                yield break;
            }
            if (line.Length == 0) // blank line → dispatch
            {
                if (data.Count > 0)
                {
                    yield return new TutorEvent(eventType, string.Join('\n', data));
                    eventType = "message";
                    data.Clear();
                    continue;
                }
                // A blank line with no data lines still discards a pending event: type, so an
                // event line alone never carries over to the next block.
                eventType = "message";
                continue;
            }
            if (line.StartsWith(':')) continue; // comment
            int colon = line.IndexOf(':');
            // A line with no colon is a field name with an empty value, so a bare "data" line adds
            // an empty string and a dispatched event has empty data.
            string field = colon < 0 ? line : line.Substring(0, colon);
            // Only one space after the colon is optional in the format and is dropped, so
            // "data:   x" yields "  x".
            string value = colon < 0 ? "" : line[(colon + 1)..];
            if (value.StartsWith(' ')) value = value[1..];
            switch (field)
            {
                case "event": eventType = value; break;
                case "data": data.Add(value); break;
                // "id", "retry" — ignored.
            }
        }
    }
}
