/*
 * Grants every API key an explicit permission set: Ingest always, plus Read and Write when the
 * legacy extension data carries a CanActAsPrincipal flag that is boolean true.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Security;

namespace Seq.Server.Data.Inputs.Migrations;

[Migration(505, "Convert API key configuration to permissions")]
class ApiKeyConfigurationToPermissions : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var (_, entity) in session.Enumerate<ApiKey>())
        {
            // Ingest is the baseline for every key, and a missing, non-boolean or false flag
            // leaves it as the only permission added.
            var entitlements = new HashSet<Permission> { Permission.Ingest };

            // Store `Read` and `Write` for any legacy API keys that have `CanActAsPrincipal` set to `true`.
            if (entity.ExtensionData != null &&
                entity.ExtensionData.TryGetValue("CanActAsPrincipal", out var token) &&
                token is {Type: JTokenType.Boolean} &&
                token.Value<bool>())
            {
                entitlements.Add(Permission.Read);
                entitlements.Add(Permission.Write);
            }

            foreach (var entitlement in entitlements)
                entity.AssignedPermissions.Add(entitlement);

            // Each key is stored even when it gained only Ingest.
            session.Store(entity);
        }
    }
}
