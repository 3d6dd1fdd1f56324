namespace GarreMex.CardTerminal.API
{
    /// <summary>
    /// What a job needs a terminal to be able to do.
    /// </summary>
    public enum TerminalCapability
    {
        Payment = 0,
    }

    /// <summary>
    /// The body a terminal sends to register itself.
    /// </summary>
    public class Terminal
    {
        public Terminal(string macAddress, TerminalCapability[] capabilities)
        {
            MacAddress = macAddress;
            Capabilities = capabilities;
        }

        public string MacAddress { get; }
        public TerminalCapability[] Capabilities { get; }
    }

    public static class ApiSecret
    {
        // the key terminals send in the X-Api-Key header
        public const string Secret = "garremex-card-terminal-key";
    }
}
