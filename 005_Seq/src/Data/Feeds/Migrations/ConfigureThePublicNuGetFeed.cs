/*
 * Adds the public NuGet feed only when the session holds no NuGetFeed documents at all. Any
 * existing feed, whatever its address, makes the migration do nothing.
 */
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Feeds.Migrations
{
    [Migration(100, "Configure the public NuGet feed")]
    // ReSharper disable once UnusedType.Global
    class ConfigureThePublicNuGetFeed : IMigration
    {
        public void Apply(DocumentSession session)
        {
            var nugetFeeds = session.LoadAll<NuGetFeed>().FirstOrDefault();
            if (nugetFeeds != null)
                return;

            var nugetOrg = new NuGetFeed("nuget.org", "https://api.nuget.org/v3/index.json");
            session.Create(nugetOrg);
        }
    }
}
