/*
 * Holds a property name and an untyped value, both set by the constructor and still settable
 * afterwards.
 */
namespace Seq.Api.Model.Shared {
    public class EventPropertyPart {
        public EventPropertyPart(string name, object value) {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }
}
