/*
 * Migration 200 loads the current configuration and writes it back with its Id set to the
 * current-configuration key. Migration 100 stores it without assigning an Id.
 */
using Draritro.Migration;

namespace Seq.Server.Data.Documents.Settings.Migrations
{
    [Migration(200, "Ensure the default system configuration has an id")]
    public class EnsureCurrentConfigurationHasId : IMigration
    {
        public void Apply(Draritro.DraritroSession session)
        {
            var configuration = session.Load<Configuration>(Configuration.CurrentConfigurationId);
            configuration.Id = Configuration.CurrentConfigurationId;
            session.Update(configuration);
        }
    }
}
