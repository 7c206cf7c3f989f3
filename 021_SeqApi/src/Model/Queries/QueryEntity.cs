/*
 * Describes a query as an Entity with a title, a description, SQL text, an owner and a protection
 * flag.
 */
namespace Seq.Api.Model.Queries {
    public class QueryEntity : Entity {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Sql { get; set; }

        public string OwnerId { get; set; }

        public bool IsProtected { get; set; }
    }
}
