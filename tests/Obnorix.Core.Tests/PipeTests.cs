using System.IO.Pipes;
using Obnorix.Core.Ipc;

namespace Obnorix.Core.Tests;

public class PipeTests
{
    private static async Task<PipeResponse> Exchange(Func<NamedPipeServerStream, Task> serve, string op, object? data)
    {
        var name = "obnorix-test-" + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(async () => { await server.WaitForConnectionAsync(); await serve(server); });
        var response = await new PipeClient(name).SendAsync(op, data, timeoutMs: 5000);
        await serving;
        return response;
    }

    [Fact]
    public async Task A_request_and_its_payload_round_trip()
    {
        PipeRequest? seen = null;
        var response = await Exchange(async server =>
        {
            seen = await PipeWire.ReadAsync<PipeRequest>(server, default);
            var pin = ObnorixJson.Deserialize<PinOverrideCommand>(seen!.Data!.Value)!;
            await PipeWire.WriteAsync(server, new PipeResponse(true, null, PipeWire.ToElement(pin with { Minutes = pin.Minutes * 2 })), default);
        }, PipeOps.PinOverride, new PinOverrideCommand("1234", 30));

        Assert.Equal(PipeOps.PinOverride, seen!.Op);
        Assert.Contains("\"minutes\":30", seen.Data!.Value.GetRawText());
        Assert.True(response.Ok);
        Assert.Equal(new PinOverrideCommand("1234", 60), response.As<PinOverrideCommand>());
    }

    [Fact]
    public async Task A_server_that_closes_without_replying_gives_empty_response()
    {
        var response = await Exchange(async server =>
        {
            await PipeWire.ReadAsync<PipeRequest>(server, default);
            server.Disconnect();
        }, PipeOps.State, null);

        Assert.Equal(new PipeResponse(false, "empty response"), response);
    }
}
