/*
 * Migration 610 assigns the InputSettings of the "apikey-default" API key document to every stored
 * app instance, then stores each instance.
 */
using Seq.Data.Inputs;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Apps.Migrations;

[Migration(610, "Create app instance input settings")]
class CreateAppInstanceInputSettings : IMigration
{
    public void Apply(DocumentSession session)
    {
        // The null-forgiving operator only silences the compiler; a missing key document makes
        // this line throw.
        var defaultInputSettings = session.Load<ApiKey>("apikey-default")!.InputSettings;
        foreach (var instance in session.LoadAll<AppInstance>())
        {
            instance.InputSettings = defaultInputSettings;
            session.Store(instance);
        }
    }
}
