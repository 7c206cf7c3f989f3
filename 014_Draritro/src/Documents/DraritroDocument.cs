using Seq.Metastore.Documents;

namespace Draritro.Documents
{
    /// <summary>
    /// Document ids carry the same prefixes as in the metastore that replaces this store.
    /// </summary>
    public static class DraritroDocument
    {
        public static string GetIdPrefix<TDocument>()
        {
            return MetastoreDocument.GetIdPrefix<TDocument>();
        }
    }
}
