/*
 * Chooses where metadata is stored. The SQL Server/Azure SQL section or the PostgreSQL section
 * counts as in use when its connection string is non-empty, and Validate throws if both are, so at
 * most one external store is configured. Both nested sections start as fresh instances, so by
 * default the Use checks can read ConnectionString directly.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Seq.Config;

class SeqMetastoreConfig : IValidateConfig
{
    public SeqMetastoreMSSqlConfig MSSql { get; set; } = new();

    /// <summary>
    /// Derived from MSSql rather than stored; JsonIgnore keeps it out of Newtonsoft.Json
    /// serialization and binding.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool UseMSSql => !string.IsNullOrEmpty(MSSql.ConnectionString);

    public SeqMetastorePostgresConfig Postgres { get; set; } = new();

    [Newtonsoft.Json.JsonIgnore]
    public bool UsePostgres => !string.IsNullOrEmpty(Postgres.ConnectionString);

    public void Validate()
    {
        if (UseMSSql && UsePostgres)
        {
            throw new Exception($"A connection string can only be provided for one of either Microsoft SQL Server/Azure SQL Database or PostgreSQL.");
        }
    }
}

/// <summary>
/// Plain settings for an SQL Server/Azure SQL metastore; only ConnectionString takes part in
/// SeqMetastoreConfig's choice of store.
/// </summary>
class SeqMetastoreMSSqlConfig
{
    [Description("A connection string for the Microsoft SQL Server/Azure SQL instance into which metadata will be stored. If `null`," +
                 "local metadata storage will be used. The default is `null`.")]
    public string? ConnectionString { get; set; }

    [Description("If the connection must use an Azure Managed Service Identity, the resource for which to request an access token; normally this will be `https://database.windows.net/`; the default is to not use an Azure MSI.")]
    public string? MsiResource { get; set; }

    [Description("If using an Azure Managed Service Identity and the identity has access to multiple tenants, the tenant id; the default is to not specify a tenant id.")]
    public string? MsiTenantId { get; set; }

    [Description("The name of the schema under which Seq should store metadata. The default is `dbo`.")]
    public string? Schema { get; set; }
}

/// <summary>
/// The PostgreSQL counterpart; again, only ConnectionString decides whether UsePostgres is true.
/// </summary>
class SeqMetastorePostgresConfig
{
    [Description("A connection string for the PostgreSQL instance into which metadata will be stored. If `null`," +
                 "local metadata storage will be used. The default is `null`.")]
    public string? ConnectionString { get; set; }

    [Description("The name of the schema under which Seq should store metadata. The default is `seq`.")]
    public string? Schema { get; set; }
}
