/*
 * Creates an unopened SqlConnection. When an MSI resource is given, it attaches an Azure access
 * token for that resource's "/.default" scope, with any trailing slash trimmed, and waits for the
 * token by polling every 10 ms.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.Data.SqlClient;

namespace Seq.Metastore.MSSql;

static class ConnectionBuilder
{
    internal static SqlConnection Build(string connectionString, string msiResource, string msiTenantId)
    {
        var conn = new SqlConnection(connectionString);

        if (msiResource != null)
        {
            var result = new DefaultAzureCredential()
                .GetTokenAsync(new TokenRequestContext([msiResource.TrimEnd('/') + "/.default"], tenantId: msiTenantId))
                .GetAwaiter();
            while (!result.IsCompleted)
            {
                Thread.Sleep(10);
            }
            conn.AccessToken = result.GetResult().Token;
        }

        return conn;
    }
}
