/*
 * Migration 407 moves every document whose key starts with "pin-" to the matching "permalink-"
 * key. It rewrites the document's Id field to that new key, stores it, then removes the old key.
 */
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Migration;
using System.Linq;

namespace Seq.Server.Data.Documents.Permalinks.Migrations
{
    [Migration(407, "Migrate pins to permalinks")]
    class PinsToPermalinks : IMigration
    {
        public void Apply(Draritro.DraritroSession session)
        {
            // ToArray takes a snapshot first, so the loop's stores and removes do not change the
            // sequence being walked.
            foreach (var pin in session.Enumerate<JObject>("pin-").ToArray())
            {
                string oldKey = pin.Key;
                string newKey = pin.Key.Replace("pin-", "permalink-");

                pin.Value["Id"] = new JValue(newKey);

                session.Store(newKey, pin.Value);
                session.Remove(oldKey);
            }
        }
    }
}
