/*
 * How signals are grouped: inferred, explicit, or not grouped at all.
 */
namespace Seq.Server.Data.Signals
{
    public enum SignalGrouping
    {
        Inferred = 0,
        Explicit = 1,
        None = 2,
    }
}
