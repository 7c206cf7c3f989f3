/*
 * Migration 420 walks every retention policy document as dynamic JSON. Where the legacy SignalId
 * field is non-blank, it sets RemovedSignalExpression to the serialized form of a concrete
 * expression.
 */
using Draritro.Migration;
using Seq.Server.Data.Documents.Retention;
using Seq.Server.Data.Documents.Signals.Expressions;

namespace Seq.Server.Data.Documents.Retention.Migration
{
    [Migration(420, "Convert retention policy target to signal expression")]
    class RetentionSignalIdToExpression : IMigration
    {
        public void Apply(Draritro.DraritroSession session)
        {
            foreach (var p in session.Enumerate<dynamic>(Draritro.DraritroDB.GetKeyPrefix<Documents.Retention.RetentionPolicy>()))
            {
                string signalId = p.Value.SignalId;
                if (string.IsNullOrWhiteSpace(signalId)) continue;

                Serilog.Log.Information("Converting target signal of {RetentionPolicyId} to expression", p.Key);

                // Serializing a concrete expression yields an object with a SignalId property;
                // ReferencedSignalIds is ignored. SignalExpressionJsonConverter later recognises
                // that property and reads it back as a ConcreteSignalExpression.
                p.Value.RemovedSignalExpression = Newtonsoft.Json.Linq.JObject.FromObject(SignalExpression.Concrete(signalId));
                session.Store(p.Key, p.Value, lazyFlush: true);
            }
        }
    }
}
