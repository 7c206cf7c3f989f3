/*
 * Builds the complete list of wanted index definitions and hands it to the data store to
 * reconcile. Signals and alerts contribute only when they require an index, while every expression
 * index is included. Each expression is wrapped in Lazy, so a filter is built or parsed only when
 * the data store asks for it. The failures the data store reports are saved as the index state,
 * and they decide whether the status message is cleared or set to a warning.
 */
using Flare;
using Seq.Data.Alerting;
using Seq.Data.Signals;
using Seq.Data.Storage;
using Seq.Diagnostics.Status;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes;
using Seq.Engine.Queries;
using Seq.Features.Filtering;
using Seq.Metastore;
using Serilog.Events;

namespace Seq.Features.Indexing;

/// <summary>
/// Declares in the event store the indexes of the indexed signals and alerts and of the expression
/// indexes, removes the others, and records in the index state the ones that fail to build.
/// </summary>
class EventStoreIndexer(IDataStore dataStore, DocumentStore documentStore, IndexingStatus status)
{
    public void SynchronizeIndexes(CancellationToken cancel)
    {
        using var session = documentStore.BeginSession();
        var desired = new List<IndexDefinition>();

        // Each signal that requires an index must carry an IndexId; if it is null, building its
        // Key throws.
        foreach (var signal in session.LoadAll<Signal>().Where(s => s.RequiresIndex))
            desired.Add(new IndexDefinition(signal.Title, IndexKind.Bitmap, IndexEncoding.True,
                new Lazy<SeqExpression>(() => new CombinedFilterBuilder().Intersect(signal).Build()!), new Key(signal.IndexId!.Value)));

        foreach (var alert in session.LoadAll<Alert>().Where(a => a.RequiresIndex))
            desired.Add(new IndexDefinition(alert.Title, IndexKind.Bitmap, IndexEncoding.True,
                new Lazy<SeqExpression>(() => UserExpressionSyntax.ParseStrictFilter(alert.Where)), new Key(alert.IndexId)));

        foreach (var index in session.LoadAll<ExpressionIndex>())
            desired.Add(new IndexDefinition(index.Description ?? index.Expression, index.Kind, index.Encoding,
                new Lazy<SeqExpression>(() => UserExpressionSyntax.ParseQueryExpression(index.Expression)), new Key(index.IndexId)));

        // The list is the full desired set, so any index left out of it is one the data store
        // removes.
        dataStore.SynchronizeIndexes(desired, out var failures, cancel);

        // The state is stored on every run, so an empty failure list replaces failures recorded
        // earlier.
        session.Store(new IndexState(failures.Select(f => f.AsGuid()).ToArray()));
        if (failures.Length == 0)
            status.Reset();
        else
            status.SetSystemStatusMessage(new SystemStatusMessage(LogEventLevel.Warning, $"{failures.Length} indexes could not be built; searches that use them will run without them."));
    }
}
