using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Seq.Config;
using Seq.Data.Shared;
using Seq.Features.Encryption;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Seq.Metastore.Serialization;

namespace Seq.Data.Users.Migrations;

[Migration(910, "Revoke or re-encode local user sessions")]
class UpgradeAuthSessionTokenSecurity : IMigration
{
    readonly IPortableEncryption _encryption;
    readonly SeqMetastoreConfig _metastoreConfig;

    public UpgradeAuthSessionTokenSecurity(IPortableEncryption encryption, SeqMetastoreConfig metastoreConfig)
    {
        _encryption = encryption;
        _metastoreConfig = metastoreConfig;
    }

    public void Apply(DocumentSession session)
    {
        // Raw key and JSON pairs are read so that sessions in the older token form can still be
        // read.
        var authSessions = session.UnsafeEnumerate<AuthSession>().ToList();

        // Cookie names include a hash of the signing key, so to "upgrade" an individual session
        // we would also update the cookie environment. We take the blunt approach of revoking
        // any previously-issued cookies here.
        foreach (var (key, _) in authSessions)
        {
            session.Remove<AuthSession>(key);
        }

        // There's no db-side JSON encoding that reproduces what's happening in the C# for PG/MSSQL,
        // so we just skip secret rotation in that case.
        if (_metastoreConfig.UsePostgres || _metastoreConfig.UseMSSql)
            return;
        
        // Re-adds sessions with their token encrypted only on the embedded store, under new ids.
        foreach (var (_, json) in authSessions)
        {
            var jobj = DocumentSerializer.Deserialize<JObject>(json);
            // Only string tokens are re-encrypted; other sessions stay removed.
            if (jobj.TryGetValue(nameof(AuthSession.Token), out var tokenToken) && tokenToken.Type == JTokenType.String)
            {
                var token = _encryption.Encrypt(tokenToken.Value<string>()!);
                jobj[nameof(AuthSession.Token)] = JObject.FromObject(token);

                var id = session.NewId<AuthSession>();
                jobj["Id"] = new JValue(id);

                session.Import(id, DocumentSerializer.UnsafeSerialize(jobj));
            }
        }
    }
}
