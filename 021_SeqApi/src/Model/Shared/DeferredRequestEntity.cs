/*
 * Adds nothing to Entity, so it carries only an id and links.
 */
namespace Seq.Api.Model.Shared {
    public class DeferredRequestEntity : Entity {
    }
}
