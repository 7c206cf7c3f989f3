/*
 * How signals are grouped: inferred, explicit, or none.
 */
namespace Seq.Data.Signals;

public enum SignalGrouping
{
    Inferred,

    Explicit,

    None
}
