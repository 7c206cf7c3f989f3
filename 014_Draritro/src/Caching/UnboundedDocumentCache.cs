namespace Draritro.Caching
{
    /// <summary>
    /// The metastore's in-memory document cache, under this store's name.
    /// </summary>
    public class UnboundedDocumentCache : Seq.Metastore.Caching.UnboundedDocumentCache
    {
    }
}
