/*
 * Pairs an allowed setting value with its description string.
 */
namespace Seq.Api.Model.Apps {
    public class AppSettingValuePart {
        public string Value { get; set; }

        public string Description { get; set; }
    }
}
