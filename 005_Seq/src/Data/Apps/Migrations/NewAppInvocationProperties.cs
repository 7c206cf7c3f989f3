/*
 * Migration 510 turns the legacy IsManualInputOnly and DisallowManualInput flags kept in
 * ExtensionData into the inverted AcceptStreamedEvents and AcceptDirectInvocation properties.
 */
using Newtonsoft.Json.Linq;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Apps.Migrations;

[Migration(510, "Update app invocation control properties")]
class NewAppInvocationProperties : IMigration
{
    // To prevent JSON deser problems, use JSON constants directly here.

    const string IsManualInputOnlyPropertyName = "IsManualInputOnly";

    const string DisallowManualInputPropertyName = "DisallowManualInput";

    public void Apply(DocumentSession session)
    {
        foreach (var instance in session.LoadAll<AppInstance>())
        {
            // If these migrations are run on a database newly-created at this version, the `ExtensionData` will be
            // `null`.

            if (instance.ExtensionData != null)
            {
                // The new flag is false only when the legacy property exists, is a JSON boolean,
                // and is true. A missing property, the string "true", or false all give true.
                // Short-circuiting means Value<bool> runs only on boolean tokens.
                instance.AcceptStreamedEvents = !instance.ExtensionData.TryGetValue(IsManualInputOnlyPropertyName, out var streamedValue) ||
                                                streamedValue.Type != Newtonsoft.Json.Linq.JTokenType.Boolean ||
                                                !streamedValue.Value<bool>();

                instance.AcceptDirectInvocation = !instance.ExtensionData.TryGetValue(DisallowManualInputPropertyName, out var directValue) ||
                                                    directValue.Type != Newtonsoft.Json.Linq.JTokenType.Boolean ||
                                                    !directValue.Value<bool>();
                // Only instances that carried ExtensionData are stored back; the others keep their
                // current values.
                session.Store(instance);
            }
        }
    }
}
