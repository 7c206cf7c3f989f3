/*
 * Describes a setting as an Entity with a name and an untyped value; HasValue is a separate flag
 * and is not derived from Value.
 */
namespace Seq.Api.Model.Settings {
    public class SettingEntity : Entity {
        public string Name { get; set; }

        public object Value { get; set; }

        public bool HasValue { get; set; }

        public bool IsReadOnly { get; set; }
    }
}
