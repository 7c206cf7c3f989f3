/*
 * Migration 510 derives AcceptStreamedEvents and AcceptDirectInvocation from the legacy
 * IsManualInputOnly and DisallowManualInput values in each app instance's ExtensionData, storing
 * only instances that have extension data.
 */
using Seq.Server.Data.Apps;
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Apps.Migrations;

[Migration(510, "Update app invocation control properties")]
class NewAppInvocationProperties : IMigration
{
    public void Apply(DocumentSession session)
    {
        var appInstances = session.Enumerate<AppInstance>();
        foreach (var (_, instance) in appInstances)
        {
            if (instance.ExtensionData != null)
            {
                // A flag turns false only when the old key exists and holds boolean true; a
                // missing key, a non-boolean value or false all give true. For example,
                // IsManualInputOnly: true makes AcceptStreamedEvents false.
                instance.AcceptStreamedEvents = !instance.ExtensionData.TryGetValue("IsManualInputOnly", out var isManualInputOnly) || isManualInputOnly.Type != Newtonsoft.Json.Linq.JTokenType.Boolean || !isManualInputOnly.Value<bool>();
                instance.AcceptDirectInvocation = !instance.ExtensionData.TryGetValue("DisallowManualInput", out var b) || b.Type != Newtonsoft.Json.Linq.JTokenType.Boolean || !b.Value<bool>();
                session.Store(instance);
            }
        }
    }
}
