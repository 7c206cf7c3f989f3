using Newtonsoft.Json.Linq;
using Seq.Data.Signals.Expressions;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Apps.Migrations;

[Migration(610, "Rename app instance signal expression")]
class RenameAppInstanceInputSignalExpression : IMigration
{
    const string InputSignalExpressionPropertyName = "InputSignalExpression";

    public void Apply(DocumentSession session)
    {
        // If these migrations are run on a database newly-created at this version, the `ExtensionData` will be
        // `null`; however, that *should* get picked up by the existing `NewAppInvocationProperties`.

        foreach (var instance in session.LoadAll<AppInstance>())
        {
            // Only a string value is converted; other token types stay in ExtensionData. Removing
            // the old key means a rerun finds nothing to overwrite.
            if (instance.ExtensionData is not null && instance.ExtensionData.TryGetValue(InputSignalExpressionPropertyName, out var value) && value.Type == JTokenType.String)
            {
                instance.StreamedSignalExpression = value.ToObject<SignalExpression>();
                instance.ExtensionData.Remove(InputSignalExpressionPropertyName);
                session.Store(instance);
            }
        }
    }
}
