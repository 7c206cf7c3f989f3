/*
 * Creates a NuGet feed for the public nuget.org v3 index, but only when the session holds no
 * NuGetFeed at all. Any existing feed, whatever its location, makes this a no-op.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Alerting;

namespace Seq.Server.Data.Feeds.Migrations;

[Migration(100, "Configure the public NuGet feed")]
class ConfigureThePublicNuGetFeed : IMigration
{
    public void Apply(DocumentSession session)
    {
        var existing = session.LoadAll<NuGetFeed>().FirstOrDefault();
        if (existing != null)
            return;
        
        var feed = new NuGetFeed("nuget.org", "https://api.nuget.org/v3/index.json");
        session.Create(feed);
    }
}
