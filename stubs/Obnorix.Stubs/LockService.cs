// Stand-in for the lock service: answers the student app on the named pipe PipeWire.PipeName and talks to
// the school server with Core's ObnorixApiClient. It decides the lock with LockEvaluator but enforces
// nothing on this machine. Not the real service.
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Obnorix.Core;
using Obnorix.Core.Api;
using Obnorix.Core.Ipc;
using Obnorix.Core.Lock;

namespace Obnorix.Stubs;

public sealed class LockService(string apiBaseUrl)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ObnorixApiClient _api = new(new HttpClient { BaseAddress = new Uri(apiBaseUrl), Timeout = TimeSpan.FromSeconds(20) });
    private readonly string _deviceUid = "stub-" + Guid.NewGuid().ToString("N")[..12];
    private string? _studentName;
    private DeviceConfig? _config;
    private UnlockDto? _unlock;
    private DateTimeOffset? _overrideUntil;
    private bool _needsRepair;
    private DateTimeOffset? _lastSync;

    private bool Paired => _api.Token is not null;

    public async Task RunAsync(CancellationToken ct)
    {
        Console.WriteLine($"lock service stand-in: pipe {PipeWire.PipeName}, device {_deviceUid}");
        while (!ct.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeWire.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(ct);
            _ = Task.Run(() => ServeAsync(pipe, ct), ct);
        }
    }

    /// <summary>One connection carries one request and gets one response.</summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            var request = await PipeWire.ReadAsync<PipeRequest>(pipe, ct);
            if (request is null) return;
            await _gate.WaitAsync(ct);
            PipeResponse response;
            try { response = await HandleAsync(request); }
            finally { _gate.Release(); }
            await PipeWire.WriteAsync(pipe, response, ct);
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or OperationCanceledException)
        {
            Console.WriteLine($"pipe: {e.Message}");
        }
    }

    private static PipeResponse Fail(string error) => new(false, error);

    private PipeResponse Ok() => new(true, null, PipeWire.ToElement(State()));

    private T? Payload<T>(PipeRequest request) => request.Data is { } d ? ObnorixJson.Deserialize<T>(d) : default;

    private async Task<PipeResponse> HandleAsync(PipeRequest request)
    {
        switch (request.Op)
        {
            case PipeOps.State:
                return Ok();
            case PipeOps.Pair:
                return await PairAsync(Payload<PairCommand>(request)?.Code);
            case PipeOps.Refresh:
                await SyncAsync();
                return Ok();
            case PipeOps.PinOverride:
                return PinOverride(Payload<PinOverrideCommand>(request));
            case PipeOps.Event:
                var ev = Payload<AppEvent>(request);
                Console.WriteLine($"event {ev?.Type}: {string.Join(", ", (ev?.Payload ?? []).Select(kv => kv.Key + "=" + kv.Value))}");
                return new PipeResponse(true);
            default:
                return Fail("unknown_op");
        }
    }

    private async Task<PipeResponse> PairAsync(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return Fail("code_required");
        if (Paired && !_needsRepair) return Fail("already_paired");
        try
        {
            _api.Token = null;
            var paired = await _api.PairAsync(new PairRequest(code.Trim(), "windows", _deviceUid, Environment.MachineName, "1.0.0"));
            _api.Token = paired.Token;
            _studentName = paired.Student.Name;
            _needsRepair = false;
            await SyncAsync();
            return Ok();
        }
        catch (HttpRequestException) { return Fail("offline"); }
        catch (ApiException e) { return Fail(e.Message); }
    }

    /// <summary>Fetches config and unlock token; a 401 means the pairing is gone.</summary>
    private async Task SyncAsync()
    {
        if (!Paired) return;
        try
        {
            _config = await _api.ConfigAsync();
            _unlock = (await _api.UnlockTokenAsync()).Unlock ?? _config.Unlock;
            _lastSync = DateTimeOffset.UtcNow;
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized) { _needsRepair = true; }
        catch (HttpRequestException e) { Console.WriteLine($"sync: {e.Message}"); }
    }

    private PipeResponse PinOverride(PinOverrideCommand? command)
    {
        var hash = _config?.Policy.ParentPinHash;
        if (string.IsNullOrEmpty(hash)) return Fail("no_pin");
        var given = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(command?.Pin ?? "")));
        if (!string.Equals(given, hash, StringComparison.OrdinalIgnoreCase)) return Fail("wrong_pin");
        _overrideUntil = DateTimeOffset.UtcNow.AddMinutes(command!.Minutes);
        return Ok();
    }

    private LockState State()
    {
        var decision = LockEvaluator.Evaluate(new LockInputs(_config, _unlock?.Token, _deviceUid, DateTimeOffset.UtcNow, _overrideUntil));
        var policy = _config?.Policy;
        return new LockState(
            Paired, decision.Locked, decision.Reason.ToString(), decision.Until, _studentName,
            Paired ? apiBaseUrl : null, _api.Token, _config?.PublicKey, _deviceUid,
            policy?.AiEnabled ?? false, policy?.FilteredSearchEnabled ?? false, !string.IsNullOrEmpty(policy?.ParentPinHash),
            _config?.AllowedSites ?? [], _needsRepair, _lastSync);
    }
}
