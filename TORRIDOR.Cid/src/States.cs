namespace TORRIDOR.Cid
{
    /// <summary>State of a card reader; NoReader is the value of an unset field.</summary>
    public enum States
    {
        NoReader,
        Ejected,
        Inserted
    }
}
