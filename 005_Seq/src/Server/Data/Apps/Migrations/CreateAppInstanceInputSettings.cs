/*
 * Migration 610 gives every app instance the InputSettings of the API key document
 * "apikey-default" and stores each instance back.
 */
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Seq.Server.Data.Inputs;

namespace Seq.Server.Data.Apps.Migrations;

[Migration(610, "Create app instance input settings")]
class CreateAppInstanceInputSettings : IMigration
{
    public void Apply(DocumentSession session)
    {
        var defaultApiKey = session.Load<ApiKey>("apikey-default");
        
        var appInstances = session.LoadAll<AppInstance>();
        foreach (var appInstance in appInstances)
        {
            // Every instance in this session receives the same InputSettings value, and each
            // instance is then stored separately.
            appInstance.InputSettings = defaultApiKey.InputSettings;
            session.Store(appInstance);
        }
    }
}
