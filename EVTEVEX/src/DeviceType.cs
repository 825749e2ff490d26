/*
 * Declares three device kinds, SP30, SP300 and S90, numbered 0, 1 and 2 by default.
 */
namespace EVTEVEX
{
    public enum DeviceType
    {
        SP30,
        SP300,
        S90
    }
}
