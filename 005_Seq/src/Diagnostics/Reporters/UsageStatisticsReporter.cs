/*
 * Writes one data section of document counts, one entry per stored type, in the fixed order that
 * Report lists them. Each count enumerates that type through the same injected session.
 */
using System.Linq;
using Seq.Metastore;
using Seq.Data.Alerting;
using Seq.Data.Inputs;
using Seq.Data.Apps;
using Seq.Data.Dashboarding;
using Seq.Data.Feeds;
using Seq.Data.Permalinks;
using Seq.Data.Retention;
using Seq.Data.Signals;
using Seq.Server.Data.SqlQueries;
using Seq.Data.Storage;
using Seq.Data.Users;
using Seq.Data.Workspaces;
using Seq.Diagnostics.Reports;

namespace Seq.Diagnostics.Reporters;

/// <summary>
/// Writes the "Usage Statistics" section, with one count per stored document type.
/// </summary>
class UsageStatisticsReporter : IDiagnosticReporter
{
    /// <summary>
    /// The constructor does no null check, so a null session is only noticed when Report runs its
    /// first count.
    /// </summary>
    readonly DocumentSession _session;

    public UsageStatisticsReporter(DocumentSession session)
    {
        _session = session;
    }

    public void Report(DiagnosticReport report)
    {
        using var section = report.BeginDataSection("Usage Statistics");

        // The thirteen counts run one after another while the section is open. If any count
        // throws, the entries after it are not written.
        section.WriteData("Alerts", CountDocuments<Alert>());
        section.WriteData("API Keys", CountDocuments<ApiKey>());
        section.WriteData("Apps", CountDocuments<HostedApp>());
        section.WriteData("App Instances", CountDocuments<AppInstance>());
        section.WriteData("Dashboards", CountDocuments<Dashboard>());
        section.WriteData("Expression Indexes", CountDocuments<ExpressionIndex>());
        section.WriteData("Feeds", CountDocuments<NuGetFeed>());
        section.WriteData("Permalinks", CountDocuments<Permalink>());
        section.WriteData("Retention Policies", CountDocuments<RetentionPolicy>());
        section.WriteData("Signals", CountDocuments<Signal>());
        section.WriteData("SQL Queries", CountDocuments<SqlQuery>());
        section.WriteData("Users", CountDocuments<User>());
        section.WriteData("Workspaces", CountDocuments<Workspace>());
    }

    /// <summary>
    /// Counting takes whatever the session enumerates at that moment, so a type with nothing stored
    /// reports zero.
    /// </summary>
    int CountDocuments<TDocument>() where TDocument : class
    {
        // Counts by enumerating every stored document of the type. The cost grows with the number
        // stored, and nothing is cached between reports.
        return _session.UnsafeEnumerate<TDocument>().Count();
    }

    public int Order => 19;
}
