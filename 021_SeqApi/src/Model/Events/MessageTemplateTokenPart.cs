/*
 * Holds one template token's text, property name, raw text and formatted value, all as strings.
 */
namespace Seq.Api.Model.Events {
    public class MessageTemplateTokenPart {
        public string Text { get; set; }

        public string PropertyName { get; set; }

        public string RawText { get; set; }

        public string FormattedValue { get; set; }
    }
}
