/*
 * Describes an index as an Entity that holds an expression and a description.
 */
namespace Seq.Api.Model.Indexes {
    public class ExpressionIndexEntity : Entity {
        public string Expression { get; set; }

        public string Description { get; set; }
    }
}
