/*
 * Holds the server's per-terminal state: MAC address and capabilities fixed at construction, plus
 * heartbeat, pending job and send time that only this assembly can set, with flags derived from
 * them.
 */
using GarreMex.CardTerminal.API;

namespace GarreMex.CardTerminal
{
    public class TerminalInstance
    {
        public TerminalInstance(Terminal terminal)
        {
            MacAddress = terminal.MacAddress;
            Capabilities = terminal.Capabilities;
            LastHeartbeat = DateTimeOffset.UtcNow;
        }

        public string MacAddress { get; }
        public TerminalCapability[] Capabilities { get; }
        public DateTimeOffset LastHeartbeat { get; internal set; }
        public IJob? QueuedJob { get; internal set; }
        public DateTimeOffset JobTransmittedAt { get; internal set; }

        public bool JobTransmitted => JobTransmittedAt != default;
        public bool IsInUse => QueuedJob is not null;
        /// <summary>
        /// Example: a last heartbeat at 12:00 UTC counts as timed out from just after 12:05.
        /// </summary>
        public bool IsTimedOut => DateTimeOffset.UtcNow > LastHeartbeat.Add(CardTerminalServer.TerminalTimeoutDuration);
    }
}
