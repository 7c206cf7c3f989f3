using Serilog;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;

namespace Seq.Data.Metrics.Migrations
{
    /// <summary>
    /// Only documents whose ids carry the view prefix are removed; metrics they reference are left
    /// for the periodic cleanup to find.
    /// </summary>
    [Migration(20260409, "Clean up residual legacy views")]
    // ReSharper disable once UnusedType.Global
    // Clean up any remaining legacy views. We don't try to clean up the referenced metrics here however — relying on
    // them being detected as unreferenced by the KeyValueStore periodic cleanup is more reliable.
    class CleanUpV1Views : IMigration
    {
        public void Apply(DocumentSession session)
        {
            // Keys are gathered first and removed in a second pass, so the session is never
            // changed while it is being enumerated.
            var keysToRemove = new List<string>();
            var prefix = MetastoreDocument.GetIdPrefix<View>();
            
            // The payload is enumerated as object and ignored, so views whose stored shape no
            // longer loads are still found by key.
            foreach (var (key, _) in session.UnsafeEnumerate<object>())
            {
                if (key.StartsWith(prefix))
                {
                    keysToRemove.Add(key);
                }
            }
            
            foreach (var key in keysToRemove)
            {
                Log.Information("Found legacy view {ViewId}; removing", key);
                session.Remove<View>(key);
            }
        }
    }
}
