/*
 * Migration 610 moves a legacy InputSignalExpression object out of each app instance's
 * ExtensionData into StreamedSignalExpression, removes the old key and stores the instance.
 * Instances without that key, or where it holds something other than a JSON object, are left
 * untouched and are not stored.
 */
using Seq.Server.Data.Apps;
using Seq.Server.Data.Signals.Expressions;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Apps.Migrations;

[Migration(610, "Rename app instance signal expression")]
class RenameAppInstanceInputSignalExpression : IMigration
{
    public void Apply(DocumentSession session)
    {
        var appInstances = session.LoadAll<AppInstance>();
        foreach (var instance in appInstances)
        {
            if (instance.ExtensionData != null && instance.ExtensionData.TryGetValue("InputSignalExpression", out var inputSignalExpressionToken) &&
                inputSignalExpressionToken.Type == Newtonsoft.Json.Linq.JTokenType.Object)
            {
                instance.StreamedSignalExpression = inputSignalExpressionToken.ToObject<SignalExpression>()!;
                // Removing the key leaves the expression in StreamedSignalExpression alone, no
                // longer also in ExtensionData.
                instance.ExtensionData.Remove("InputSignalExpression");
                session.Store(instance);
            }
        }
    }
}
