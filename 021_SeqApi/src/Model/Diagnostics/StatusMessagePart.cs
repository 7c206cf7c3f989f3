/*
 * Holds a status message and its level, both as plain strings.
 */
namespace Seq.Api.Model.Diagnostics {
    public class StatusMessagePart {
        public string Level { get; set; }

        public string Message { get; set; }
    }
}
