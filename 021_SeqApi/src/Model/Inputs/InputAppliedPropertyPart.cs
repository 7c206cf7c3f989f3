/*
 * Holds a property name and an untyped value.
 */
namespace Seq.Api.Model.Inputs {
    public class InputAppliedPropertyPart {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
