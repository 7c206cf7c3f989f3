using Seq.Metastore.Serialization;

namespace Draritro.Serialization
{
    /// <summary>
    /// Documents keep the JSON form of the metastore that replaces this store.
    /// </summary>
    public static class DraritroSerializer
    {
        public static string Serialize(object document)
        {
            return DocumentSerializer.UnsafeSerialize(document);
        }

        public static TDocument Deserialize<TDocument>(string json)
        {
            return DocumentSerializer.Deserialize<TDocument>(json);
        }
    }
}
