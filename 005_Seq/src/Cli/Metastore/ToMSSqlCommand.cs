/*
 * Moves the metastore from offline storage to SQL Server. It copies every document and then the
 * migration state into a SQL Server document store. Unless `skip-config` is given, it then saves
 * the connection string in the secret store and writes the schema and MSI settings to the config
 * file. It refuses to start when a connection string is already configured. The order is: load the
 * runtime configuration, check for an existing connection, open both stores and sessions, copy,
 * dispose, and only then update the configuration. Any exception is logged and gives exit code 1.
 */
using System;
using System.IO;
using Draritro;
using Seq.Metastore.MSSql;
using Seq.Cli.Features;
using Seq.Cli.Platform;
using Seq.Cli.Shared;
using Seq.Config;
using Seq.Config.Overrides;
using Seq.Config.Secrets;
using Seq.Features.Encryption;
using Seq.Diagnostics.Logging;

namespace Seq.Cli.Metastore
{
    [Command("metastore", "to-mssql", "Reconfigure and move the internal metastore to a Microsoft SQL Server/Azure SQL Database")]
    class ToMSSqlCommand : Command
    {
        readonly StoragePathFeature _storagePath;
        readonly ConnectionStringFeature _connectionString;
        /// <summary>
        /// These stay null when their option is omitted, and null is passed unchanged both to the
        /// SQL Server store and into the saved config.
        /// </summary>
        string _schema, _msiResource, _msiTenantId;
        bool _skipConfig;

        public ToMSSqlCommand()
        {
            var instanceNameFeature = Enable<InstanceNameFeature>();
            _storagePath = Enable(new StoragePathFeature(instanceNameFeature));
            _connectionString = Enable<ConnectionStringFeature>();
            Options.Add("schema=", "The schema under which to store metadata; the default is `dbo`",
                v => _schema = ArgumentString.Normalize(v));
            Options.Add("msi-resource=",
                "If the connection must use an Azure Managed Service Identity, the resource for which to request an access " +
                "token; normally this will be `https://database.windows.net/`; the default is to not use an Azure MSI",
                v => _msiResource = ArgumentString.Normalize(v));
            Options.Add("msi-tenant-id=",
                "If using an Azure Managed Service Identity and the identity has access to multiple tenants, the tenant id; " +
                "the default is to not specify a tenant id",
                v => _msiTenantId = ArgumentString.Normalize(v));
            Options.Add("skip-config",
                "Don't save connection information (useful if the connection string will be supplied in an environment " +
                "variable once the metastore is moved)",
                _ => _skipConfig = true);
                
        }

        protected override int Run(TextWriter cout)
        {
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().WriteTo.SeqConsole().CreateLogger();
            try
            {
                Serilog.Log.Information("Moving the internal metastore to Microsoft SQL Server/Azure SQL");
                var config = RuntimeConfigurationLoader.Load(_storagePath.Layout);
                // A non-blank connection string already in effect stops the command before either
                // store is opened, so an existing target is never overwritten.
                if (!string.IsNullOrWhiteSpace(config.Metastore.MSSql.ConnectionString))
                {
                    Serilog.Log.Information("A connection string is already configured; clear this using the `config` command-line " +
                                            "(or by clearing secret store and environment variable overrides) before proceeding");
                    return 1;
                }
                
                var connectionString = _connectionString.ReadConnectionString();
                // The stacked usings dispose in reverse order: source session, source store,
                // target session, then target store.
                using (var toStore = new MSSqlDocumentStore(connectionString, _schema, _msiResource, _msiTenantId))
                using (var to = toStore.BeginSession())
                using (var fromStore = OfflineDocumentStore.CreateDefault(_storagePath.Layout, config))
                using (var from = fromStore.BeginSession())
                {
                    Serilog.Log.Information("Copying documents");
                    foreach (var (key, value) in from.UnsafeEnumerate<dynamic>())
                    {
                        to.Import(key, value);
                    }

                    Serilog.Log.Information("Updating migration state");
                    // Migration state is imported after the documents while both stores are still
                    // open, since both are disposed at the end of this block.
                    toStore.ImportMigrationState(fromStore.ExportMigrationState());
                }

                // The configuration is reached only if the copy block finished without an
                // exception, so a failed copy leaves the config untouched.
                if (!_skipConfig)
                {
                    Serilog.Log.Information("Updating configuration");
                    // The connection string is kept in the secret store, which uses the storage
                    // secret key from the runtime configuration, rather than in the config file.
                    var secretStore = new SecretStore(_storagePath.Layout.SecretsPath, new SecretKeyEncryption(config.Storage.SecretKeyBytes));
                    secretStore.SetSecret("metastore.msSql.connectionString", connectionString);
                    // The config is re-read straight from the file, so what is written back starts
                    // from the file's own contents rather than from the loaded runtime
                    // configuration.
                    config = SeqConfig.Read(_storagePath.Layout.ConfigFilePath);
                    // Omitted options write null here, replacing any earlier values.
                    config.Metastore.MSSql.Schema = _schema;
                    config.Metastore.MSSql.MsiResource = _msiResource;
                    config.Metastore.MSSql.MsiTenantId = _msiTenantId;
                    SeqConfig.Write(_storagePath.Layout.ConfigFilePath, config);
                }

                Serilog.Log.Information("Done");
                return 0;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Metastore reconfiguration failed");
                return 1;
            }
        }
    }
}
