using Draritro.Serialization;

namespace Draritro.Storage.Files.Format
{
    /// <summary>
    /// One stored document as JSON text; each read deserializes it again, so readers never share an
    /// object.
    /// </summary>
    internal sealed class JsonBlob
    {
        private readonly string _json;

        private JsonBlob(string json)
        {
            _json = json;
        }

        public static JsonBlob FromValue(object value)
        {
            return new JsonBlob(DraritroSerializer.Serialize(value));
        }

        public T Read<T>()
        {
            return DraritroSerializer.Deserialize<T>(_json);
        }

        public override string ToString()
        {
            return _json;
        }
    }
}
