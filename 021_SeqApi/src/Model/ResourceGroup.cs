namespace Seq.Api.Model {
    /// <summary>
    /// Describes a group of resources through its links.
    /// </summary>
    public class ResourceGroup {
        public LinkCollection Links { get; set; } = new LinkCollection();
    }
}
