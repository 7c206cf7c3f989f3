/*
 * Holds one LMDB setting, the per-extent memory map size; the default works out to 200,000,000,000
 * bytes.
 */
using System.ComponentModel;

namespace Seq.Server.Config
{
    class SeqStorageLmdbConfig
    {
        [Description("The maximum size, in bytes, of the memory map used for each LMDB storage extent.")]
        public long ExtentMapSize { get; set; } = 200L * 1000 * 1000 * 1000;
    }
}
