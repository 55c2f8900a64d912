using Obnorix.Core.Api;

namespace Obnorix.Core.Tests;

public class SseParserTests
{
    [Theory]
    [InlineData("data: a\ndata: b\n\n", "message=a\nb")]
    [InlineData("event: token\ndata: x\n\ndata: y\n\n", "token=x|message=y")]
    [InlineData(": comment\r\ndata: z\r\n\r\n", "message=z")]
    [InlineData("data: one\n\ndata: end", "message=one|message=end")]
    [InlineData("event: lonely\n\ndata: after\n\n", "message=after")]
    [InlineData("event: token\ndata:  word\ndata:x\n\n", "token= word\nx")]
    public async Task Parses_events(string input, string expected)
    {
        var events = new List<string>();
        await foreach (var ev in SseParser.ReadAsync(new StringReader(input)))
            events.Add(ev.Event + "=" + ev.Data);
        Assert.Equal(expected, string.Join("|", events));
    }
}
