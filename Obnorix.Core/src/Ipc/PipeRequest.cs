using System.Text.Json;

namespace Obnorix.Core.Ipc
{
    /// <summary>A request on the local lock pipe: an operation name and its optional payload.</summary>
    public sealed record PipeRequest(string Op, JsonElement? Data = null);
}
