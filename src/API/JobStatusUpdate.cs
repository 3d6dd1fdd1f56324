/*
 * Describes what a terminal reports back about a job. Every report names the job's Guid and the
 * reporting terminal's MAC address, and comes in one of two kinds. An accepted report carries a
 * JobResult whose PaymentState says approved or declined. A rejected report carries a free-text
 * reason instead of a result.
 */
namespace GarreMex.CardTerminal.API
{
    /// <summary>
    /// A terminal's report of a job's outcome.
    /// </summary>
    public abstract class JobStatusUpdate
    {
        protected JobStatusUpdate(Guid jobGuid, string cardTerminalMacAddress)
        {
            JobGuid = jobGuid;
            CardTerminalMacAddress = cardTerminalMacAddress;
        }

        public Guid JobGuid { get; }
        public string CardTerminalMacAddress { get; }
    }

    /// <summary>
    /// Approved and declined both belong to a job the terminal accepted; a terminal that refuses
    /// the job sends a rejected update with a reason, not one of these states.
    /// </summary>
    public enum PaymentState
    {
        Approved = 0,
        Declined = 1,
    }

    public class JobResult
    {
        public JobResult(PaymentState state)
        {
            State = state;
        }

        public PaymentState State { get; }
    }

    /// <summary>
    /// The terminal took the job; its result tells whether the payment went through.
    /// </summary>
    public class JobAcceptedStatusUpdate : JobStatusUpdate
    {
        public JobAcceptedStatusUpdate(Guid jobGuid, string cardTerminalMacAddress, JobResult jobResult)
            : base(jobGuid, cardTerminalMacAddress)
        {
            JobResult = jobResult;
        }

        public JobResult JobResult { get; }
    }

    public class JobRejectedStatusUpdate : JobStatusUpdate
    {
        public JobRejectedStatusUpdate(Guid jobGuid, string cardTerminalMacAddress, string reason)
            : base(jobGuid, cardTerminalMacAddress)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }
}
