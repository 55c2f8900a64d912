/*
 * Carries newline-terminated JSON messages over a local named pipe. Each client call opens a fresh
 * connection, writes one request frame, reads one response frame and then disposes the pipe. Both
 * directions go through ObnorixJson, and every step of a call shares one linked timeout.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Obnorix.Core.Ipc;

public sealed record AppEvent(string Type, Dictionary<string, string> Payload);

public sealed record AgentDirective(bool Locked, bool BlockKeys);

/// <summary>Named-pipe helper: single-line JSON frames.</summary>
public static class PipeWire
{
    public const string PipeName = "ObnorixTawjihi.LockService";
    /// <summary>
    /// Caps a frame at 256 KiB (262,144 bytes); reading stops at that length and the remainder
    /// stays in the stream.
    /// </summary>
    private const int MaxLine = 256 * 1024;

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(ObnorixJson.Serialize(message) + "\n");
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var one = new byte[1];
        while (buffer.Length < MaxLine)
        {
            var n = await stream.ReadAsync(one, ct);
            // Reading one byte at a time consumes nothing past the newline, and the end of the
            // stream also ends the frame.
            if (n == 0 || one[0] == '\n') break;
            buffer.WriteByte(one[0]);
        }
        // An empty line or an already closed stream yields default, which SendAsync turns into an
        // "empty response" failure.
        if (buffer.Length == 0) return default;
        var text = Encoding.UTF8.GetString(buffer.ToArray());
        return ObnorixJson.Deserialize<T>(text);
    }

    public static JsonElement ToElement<T>(T value) =>
        JsonSerializer.SerializeToElement(value, ObnorixJson.Options);
}

/// <summary>Client used to query the service over the pipe.</summary>
public sealed class PipeClient
{
    private readonly string _pipeName;

    public PipeClient(string pipeName = PipeWire.PipeName) => _pipeName = pipeName;

    public async Task<PipeResponse> SendAsync(string op, object? data = null,
        int timeoutMs = 5000, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous);
        await pipe.ConnectAsync(cts.Token);
        await PipeWire.WriteAsync(pipe, new PipeRequest(op, data is null ? null : PipeWire.ToElement(data)),
            cts.Token);
        var resp = await PipeWire.ReadAsync<PipeResponse>(pipe, cts.Token);
        return resp ?? new PipeResponse(false, "empty response", null);
    }
}
