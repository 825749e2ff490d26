/*
 * Declares two event values, Insertion and Removal, numbered 0 and 1 by default.
 */
namespace EVTEVEX
{
    public enum EventType
    {
        Insertion, Removal
    }
}
