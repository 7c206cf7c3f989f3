namespace Seq.Api.Model {
    /// <summary>
    /// A resource with an identity, and links to itself and to related resources.
    /// </summary>
    public abstract class Entity {
        public string Id { get; set; }

        public LinkCollection Links { get; set; } = new LinkCollection();
    }
}
