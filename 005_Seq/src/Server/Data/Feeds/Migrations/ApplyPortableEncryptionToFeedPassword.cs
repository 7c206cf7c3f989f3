/*
 * Re-encrypts each stored NuGet feed password. The legacy-protected value is unprotected to
 * plaintext, encrypted again with the injected portable encryption, and the feed document is
 * stored back in the session.
 */
using System;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Seq.Server.Features.Encryption;
using Seq.Server.Util;
using Serilog;

namespace Seq.Server.Data.Feeds.Migrations;

[Migration(301, "Re-encrypt NuGet feed passwords with portable key")]
class ApplyPortableEncryptionToFeedPassword : IMigration
{
    readonly IPortableEncryption _encryption;
    
    public ApplyPortableEncryptionToFeedPassword(IPortableEncryption encryption)
    {
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
    }

    public void Apply(DocumentSession session)
    {
        foreach (var feed in session.LoadAll<NuGetFeed>())
        {
            // Feeds with no password have nothing to re-encrypt.
            if (feed.Password is null)
                continue;

            try
            {
                var plaintextPassword = LegacyProtectedConfiguration.Unprotect(feed.Password);
                feed.Password = _encryption.Encrypt(plaintextPassword);
                session.Store(feed);
                Log.Information("Updated feed {FeedName} ({FeedId})", feed.Name, feed.Id);
            }
            catch (Exception ex)
            {
                // A failure on one feed is only logged, so the loop goes on to the remaining
                // feeds.
                Log.Error(ex, "Could not apply portable encryption to password of feed {FeedName} ({FeedId})", feed.Name, feed.Id);
            }
        }
    }
}
