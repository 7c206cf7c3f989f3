using Draritro.Storage.Esent;
using Seq.Server.Config;

namespace Seq.Server.Cli
{
    static class DocumentStore
    {
        /// <summary>
        /// The config argument is not used; the store is always opened with the name "Draritro".
        /// </summary>
        public static EsentDocumentStore CreateDefault(string documentsPath, SeqConfig config)
        {
            return new EsentDocumentStore(documentsPath, "Draritro");
        }
    }
}
