/*
 * Migration 420 reads app instance documents as dynamic JSON so that a SignalIds property, absent
 * from AppInstance, can be reached. Blank and whitespace ids are dropped, and the rest become an
 * intersected-ids signal expression, stored as a JObject under InputSignalExpression. SignalIds
 * itself is left in the document.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Documents.Signals.Expressions;
using Serilog;

namespace Seq.Server.Data.Documents.Apps.Migrations
{
    // If app instances have SignalIds assigned, move them into the new input signal expression automatically.
    [Migration(420, "Convert app instance input to signal expression")]
    class SignalIdsToInputSignalExpression : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var instance in session.Enumerate<dynamic>(DraritroDB.GetKeyPrefix<AppInstance>()))
            {
                if (instance.Value.SignalIds != null)
                {
                    Log.Information("Converting input of {AppInstanceTitle}", (string)instance.Value.Title);

                    var sids = new List<string>();
                    foreach (var sid in instance.Value.SignalIds)
                    {
                        // Each element is cast to string before the blank check.
                        var s = (string)sid;
                        if (!string.IsNullOrWhiteSpace(s))
                            sids.Add(s);
                    }

                    // When every id was blank, the instance is not rewritten; for example, ["", "
                    // "] stores nothing.
                    if (sids.Any())
                    {
                        instance.Value.InputSignalExpression = JObject.FromObject(SignalExpression.FromIntersectedIds(sids));
                        session.Store(instance.Key, instance.Value, lazyFlush: true);
                    }
                }
            }
        }
    }
}
