/*
 * Holds the exact strings used as a message's type, so code that writes and code that matches
 * messages share one spelling.
 */
namespace Obnorix.Core.Ipc;

/// <summary>Message `type` constants.</summary>
public static class PipeOps
{
    public const string State = "state";
    public const string Pair = "pair";
    public const string Refresh = "refresh";
    public const string PinOverride = "pin_override";
    public const string AgentReport = "agent_report";
    public const string Event = "event";
}
