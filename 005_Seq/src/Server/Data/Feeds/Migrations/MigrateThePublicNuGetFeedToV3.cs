/*
 * Moves the default public NuGet feed to the v3 service index. Only feeds matching the exact name
 * and the exact v2 URL, and with no username, are rewritten and stored.
 */
using System.Linq;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Feeds.Migrations;

[Migration(731, "Migrate the default NuGet.org feed to v3")]
class MigrateThePublicNuGetFeedToV3 : IMigration
{
    public void Apply(DocumentSession session)
    {
        // Matching uses exact string comparison, so a v2 URL without the trailing slash is left as
        // it is.
        var candidateFeeds = 
            from feed in session.LoadAll<NuGetFeed>()
            where feed.Name == "nuget.org" &&
                  feed.Location == "https://www.nuget.org/api/v2/" &&
                  string.IsNullOrEmpty(feed.Username)
            select feed;

        foreach (var feed in candidateFeeds)
        {
            Log.Information("Updating the location for NuGet.org feed {FeedId} to the v3 API endpoint", feed.Id);
            feed.Location = "https://api.nuget.org/v3/index.json";
            session.Store(feed);
        }
    }
}
