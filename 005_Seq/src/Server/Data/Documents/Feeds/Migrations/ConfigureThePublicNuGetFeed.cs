/*
 * Migration that seeds a feed named nuget.org pointing at the public NuGet v2 API, but only when
 * the store holds no feed at all; any existing feed suppresses it.
 */
using System.Linq;
using Draritro;
using Draritro.Migration;

namespace Seq.Server.Data.Documents.Feeds.Migrations
{
    [Migration(100, "Configure the public NuGet feed")]
    public class ConfigureThePublicNuGetFeed : IMigration
    {
        public void Apply(DraritroSession session)
        {
            if (session.LoadAll<NuGetFeed>().FirstOrDefault() != null)
                return;

            var nugetOrg = new NuGetFeed("nuget.org", "https://www.nuget.org/api/v2/");
            session.Create(nugetOrg);
        }
    }
}
