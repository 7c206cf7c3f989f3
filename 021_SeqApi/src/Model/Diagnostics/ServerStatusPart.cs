/*
 * Wraps an array of status messages, which is null until assigned.
 */
namespace Seq.Api.Model.Diagnostics {
    public class ServerStatusPart {
        public StatusMessagePart[] StatusMessages { get; set; }
    }
}
