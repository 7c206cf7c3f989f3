/*
 * Sets process-wide ESENT parameters for the instance count, cache ceiling and temporary tables.
 * They are global, so they should be set before any instance is initialized.
 */
using Microsoft.Isam.Esent.Interop;

namespace Seq.Migration.Documents.Esent;

public static class EsentStorageEngine
{
    public static void InitEsent()
    {
        Api.JetSetSystemParameter(default, default, JET_param.MaxInstances, 1_000, null);
        Api.JetSetSystemParameter(default, default, JET_param.CacheSizeMax, 512, null);
        Api.JetSetSystemParameter(default, default, JET_param.MaxTemporaryTables, 1024, null);
    }

}
