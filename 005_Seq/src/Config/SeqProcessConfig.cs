/*
 * Holds an optional Windows-only cap on the process working set, in bytes.
 */
using System.ComponentModel;

namespace Seq.Config;

class SeqProcessConfig
{
    [Description("**Windows:** the maximum working set that may be consumed by the Seq process, in bytes. The default is no limit.")]
    public ulong? WorkingSetLimitBytes { get; set; }
}
