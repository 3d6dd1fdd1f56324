/*
 * Defines the jobs the server hands to terminals and the answers a terminal's poll can get. Each
 * job carries its own Guid and the MAC address of the terminal it is meant for, and reports the
 * capability that terminal must have; a payment job also carries the amount to charge. A poll
 * answer is either a success, holding a job or null, or a failure, holding an error code.
 */
namespace GarreMex.CardTerminal.API
{
    public interface IJob
    {
        Guid Guid { get; }
        string CardTerminalMacAddress { get; }
        TerminalCapability GetNeededCapability();
    }

    public class PaymentJob : IJob
    {
        public PaymentJob(Guid guid, string cardTerminalMacAddress, decimal amount)
        {
            Guid = guid;
            CardTerminalMacAddress = cardTerminalMacAddress;
            Amount = amount;
        }

        public Guid Guid { get; }
        public string CardTerminalMacAddress { get; }
        // the amount to charge
        public decimal Amount { get; }

        public TerminalCapability GetNeededCapability()
        {
            return TerminalCapability.Payment;
        }
    }

    public enum JobPollingError
    {
        /// <summary>
        /// This is the only error code, so a failure tells the terminal nothing more specific than
        /// that the poll failed.
        /// </summary>
        Unknown = 0,
    }

    /// <summary>
    /// The answer to a terminal's poll.
    /// </summary>
    public abstract class JobResponse
    {
    }

    public class JobResponseSuccess : JobResponse
    {
        public JobResponseSuccess(IJob? job)
        {
            Job = job;
        }

        // null when nothing is queued
        public IJob? Job { get; }
    }

    public class JobResponseFailure : JobResponse
    {
        public JobResponseFailure(JobPollingError error)
        {
            Error = error;
        }

        public JobPollingError Error { get; }
    }
}
