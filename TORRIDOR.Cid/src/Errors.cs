/*
 * Numeric result codes of the reader operations. NoError is zero, and the uint base type holds the
 * values that have the high bit set.
 */
namespace TORRIDOR.Cid
{
    /// <summary>Result codes of the readers' operations.</summary>
    public enum Errors : uint
    {
        NoError = 0,
        ErrNotOpen = 6,
        ErrFatal = 0x80100001,
        ErrConfig = 0x80100003,
        ErrTimeOut = 0x8010000A,
        ErrBusy = 0x8010000B,
        ErrPortInUse = 0x80100010,
        ErrPortFailed = 0x80100017,
        ErrDuplicate = 0x8010001B,
        ErrNoCard = 0x80100069
    }
}
