/*
 * Collects server configuration and current system settings into two named data sections of a
 * diagnostic report. The constructor captures hosting, static configuration and live settings
 * objects. Report writes the "Server Configuration" section from the hosting and configuration
 * objects, disposes it, and only then opens the "System Settings" section from the live settings.
 */
using System;
using Seq.Config;
using Seq.Diagnostics.Reports;
using Seq.Features.Settings;
using Seq.Web.Host;

namespace Seq.Diagnostics.Reporters
{
    /// <summary>
    /// Writes the listening, rate-limit, metastore, storage and feature settings, plus the current
    /// system settings, into the diagnostic report.
    /// </summary>
    class ConfigurationReporter : IDiagnosticReporter
    {
        readonly SeqConfig _config;
        readonly SystemSettings _settings;
        readonly HostingConfiguration _hosting;

        /// <summary>
        /// Each dependency is checked for null here, so a missing one fails when the reporter is
        /// built rather than partway through writing a report.
        /// </summary>
        public ConfigurationReporter(SeqConfig config, SystemSettings settings, HostingConfiguration hosting)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _hosting = hosting ?? throw new ArgumentNullException(nameof(hosting));
        }

        public void Report(DiagnosticReport report)
        {
            // The using block disposes this section at its closing brace, before the second
            // section is begun, so the two sections never overlap.
            using (var s = report.BeginDataSection("Server Configuration"))
            {
                s.WriteData("Instance Name", _hosting.InstanceName);
                s.WriteData("Base URI", _hosting.BaseUri);
                s.WriteData("Canonical URI", _config.Api.CanonicalUri);
                s.WriteData("Listen URIs", _config.Api.ListenUris);
                // Unlike its neighbours, this value comes from a method call on the API
                // configuration rather than a stored property.
                s.WriteData("Ingestion Ports", _config.Api.GetIngestionPorts());
                s.WriteData("Global Rate Limit", _config.Api.GlobalRateLimit);
                s.WriteData("Global Queue Limit", _config.Api.GlobalQueueLimit);
                s.WriteData("Ingest Rate Limit", _config.Api.IngestRateLimit);
                s.WriteData("Ingest Queue Limit", _config.Api.IngestQueueLimit);
                s.WriteData("Query Rate Limit", _config.Api.QueryRateLimit);
                s.WriteData("Query Queue Limit", _config.Api.QueryQueueLimit);
                // Both metastore flags are written as separate entries, so the report shows each
                // one's value rather than a single chosen metastore.
                s.WriteData("Using SQL Metastore", _config.Metastore.UseMSSql);
                s.WriteData("Using PostgreSQL Metastore", _config.Metastore.UsePostgres);
                // These two limits come from the Flare storage configuration, not the API
                // configuration used by the rate and queue limits above.
                s.WriteData("Concurrent Query Limit", _config.Storage.Flare.ConcurrentQueryLimit);
                s.WriteData("Query Thread Pool Size", _config.Storage.Flare.QueryThreadPoolSize);
                s.WriteData("Enabled Features", _config.Features.Enabled);
            }

            // Entries here come from the live settings object rather than the configuration
            // captured at construction.
            using (var s = report.BeginDataSection("System Settings"))
            {
                // Reads _settings.Current on every line, so a settings change during the report
                // can mix values from two snapshots.
                s.WriteData("Minimum Free Disk Space", _settings.Current.MinimumFreeStorageSpace);
                s.WriteData("Raw Event Maximum Content Length", _settings.Current.RawEventMaximumContentLength);
                s.WriteData("Raw Payload Maximum Content Length", _settings.Current.RawPayloadMaximumContentLength);
                s.WriteData("API Keys Required", _settings.Current.RequireApiKeyForWritingEvents);
                s.WriteData("Authentication Enabled", _settings.Current.IsAuthenticationEnabled);
                s.WriteData("Authentication Provider", _settings.Current.AuthenticationProvider);
            }
        }

        /// <summary>
        /// Runs after the system (1) and storage (16) sections.
        /// </summary>
        public int Order => 40;
    }
}
