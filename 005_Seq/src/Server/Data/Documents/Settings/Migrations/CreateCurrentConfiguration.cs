/*
 * Migration 100 stores a fresh Configuration under the current-configuration key, with every
 * setting at its default. If a document already exists there, it changes nothing.
 */
using Draritro.Migration;

namespace Seq.Server.Data.Documents.Settings.Migrations
{
    [Migration(100, "Store the default system configuration")]
    public class CreateCurrentConfiguration : IMigration
    {
        public void Apply(Draritro.DraritroSession session)
        {
            Configuration config;
            if (session.TryLoad(Configuration.CurrentConfigurationId, out config))
                return;

            session.Store(Configuration.CurrentConfigurationId, new Configuration());
        }
    }
}
