/*
 * An Entity that carries only the description of an available update.
 */
namespace Seq.Api.Model.Updates {
    public class AvailableUpdateEntity : Entity {
        public string Description { get; set; }
    }
}
