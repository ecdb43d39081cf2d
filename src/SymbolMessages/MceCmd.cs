namespace SymbolMessages
{
    /// <summary>
    /// Base of the message types; each subclass sets its own command code in Cmd.
    /// </summary>
    public class MceCmd
    {
        public int Cmd { get; set; }
    }
}
