/*
 * Wraps a single error message string.
 */
namespace Seq.Api.Model.Shared {
    public class ErrorPart {
        public string Error { get; set; }
    }
}
