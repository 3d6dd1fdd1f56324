namespace GarreMex.CardTerminal.API
{
    /// <summary>
    /// The envelope of every body between terminals and server, in both directions.
    /// </summary>
    public class Message<TData>
    {
        public const int CurrentVersion = 1;

        public Message(TData data)
        {
            Data = data;
            Version = CurrentVersion;
        }

        public TData Data { get; }
        public int Version { get; set; }

        public bool DoesVersionMatch()
        {
            return Version == CurrentVersion;
        }
    }
}
