using Draritro.Documents;

namespace Seq.Server.Data
{
    /// <summary>
    /// Base for stored documents. Id stays null until Create assigns it.
    /// </summary>
    public abstract class Document : Downgradable, IIdentifiable
    {
        /// <summary>
        /// The identifier for the document.
        /// </summary>
        public string Id { get; set; }
    }
}
