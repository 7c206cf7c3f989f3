/*
 * Names a rowset column and gives its type; the constructor sets both properties.
 */
namespace Seq.Api.Model.Diagnostics.Storage {
    public class ColumnDescriptionPart {
        public ColumnDescriptionPart(string name, ColumnType type) {
            Name = name;
            Type = type;
        }

        public string Name { get; set; }

        public ColumnType Type { get; set; }
    }
}
