/*
 * Wraps named-pipe requests to the service, each with its own timeout, and turns replies into lock
 * state or error text. State and event calls wait 3 s, PIN overrides 10 s, and refresh and pairing
 * 30 s.
 */
using Obnorix.Core.Ipc;

namespace Obnorix.StudentApp.Services;

/// <summary>The student app's only way to talk to the service.</summary>
public sealed class LockClient
{
    private readonly PipeClient _pipe = new(PipeWire.PipeName);

    public async Task<LockState?> StateAsync()
    {
        var response = await _pipe.SendAsync(PipeOps.State, timeoutMs: 3000);
        return response.Ok ? response.As<LockState>() : null;
    }

    public async Task<LockState?> RefreshAsync()
    {
        var response = await _pipe.SendAsync(PipeOps.Refresh, timeoutMs: 30000);
        return response.Ok ? response.As<LockState>() : null;
    }

    public async Task<(LockState? State, string? Error)> PairAsync(string code)
    {
        var response = await _pipe.SendAsync(PipeOps.Pair, new PairCommand(code), timeoutMs: 30000);
        return response.Ok ? (response.As<LockState>(), null) : (null, response.Error);
    }

    /// <summary>
    /// Returns null on success and the service's error text otherwise.
    /// </summary>
    public async Task<string?> PinOverrideAsync(string pin, int minutes)
    {
        var response = await _pipe.SendAsync(PipeOps.PinOverride, new PinOverrideCommand(pin, minutes), timeoutMs: 10000);
        return response.Ok ? null : response.Error;
    }

    public async Task ReportAsync(string type, Dictionary<string, string>? payload = null)
    {
        // Events are best-effort: pipe, timeout and cancellation exceptions are swallowed here,
        // while the other methods catch nothing and other exception types still propagate.
        try { await _pipe.SendAsync(PipeOps.Event, new AppEvent(type, payload), timeoutMs: 3000); }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) { }
    }
}
