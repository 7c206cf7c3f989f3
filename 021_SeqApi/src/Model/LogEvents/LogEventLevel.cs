/*
 * Lists six levels from Verbose (0) to Fatal (5), in declared order.
 */
namespace Seq.Api.Model.LogEvents {
    public enum LogEventLevel {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
