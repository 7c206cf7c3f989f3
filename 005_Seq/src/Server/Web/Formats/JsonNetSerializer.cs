/*
 * Serializes response models to JSON for Nancy with Json.NET, choosing JSON by the content type's
 * media type. Helpers.IsJsonType makes that decision for CanSerialize, and Serialize writes the
 * model straight into the response stream.
 */
using System.Collections.Generic;
using System.IO;
using Nancy;
using Nancy.IO;
using Newtonsoft.Json;
// ReSharper disable ParameterTypeCanBeEnumerable.Local

namespace Seq.Server.Web.Formats
{
    static class Helpers
    {
        /// <summary>
        /// Only the part before the first ';' is compared, ignoring case: "application/json;
        /// charset=utf-8" yields "application/json" and matches. Vendor types such as
        /// "application/vnd.x+json" match through the prefix and suffix test. Null or empty input
        /// returns false.
        /// </summary>
        public static bool IsJsonType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return false;

            var contentMimeType = contentType.Split(';')[0];

            return contentMimeType.Equals("application/json", System.StringComparison.InvariantCultureIgnoreCase)
                   || contentMimeType.Equals("text/json", System.StringComparison.InvariantCultureIgnoreCase)
                   || (contentMimeType.StartsWith("application/vnd", System.StringComparison.InvariantCultureIgnoreCase) &&
                       contentMimeType.EndsWith("+json", System.StringComparison.InvariantCultureIgnoreCase));
        }
    }

    public class JsonNetSerializer : ISerializer
    {
        readonly JsonSerializer serializer;

        /// <summary>
        /// Uses a JsonSerializer with Json.NET's default settings.
        /// </summary>
        public JsonNetSerializer()
            : this(new JsonSerializer())
        {
        }

        public JsonNetSerializer(JsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        public bool CanSerialize(string contentType)
        {
            return Helpers.IsJsonType(contentType);
        }

        public IEnumerable<string> Extensions
        {
            get { yield return "json"; }
        }

        public void Serialize<TModel>(string contentType, TModel model, Stream outputStream)
        {
            // UnclosableStreamWrapper keeps outputStream open when the writer chain is disposed,
            // so Nancy can still use it. Disposing the writers at the end of the using block
            // flushes the buffered JSON into it.
            using (var writer = new JsonTextWriter(new StreamWriter(new UnclosableStreamWrapper(outputStream))))
            {
                serializer.Serialize(writer, model);
            }
        }
    }
}
