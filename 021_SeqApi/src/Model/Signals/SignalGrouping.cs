/*
 * Three values naming how signals are grouped: inferred, explicit or none.
 */
namespace Seq.Api.Model.Signals {
    public enum SignalGrouping {
        Inferred,
        Explicit,
        None
    }
}
