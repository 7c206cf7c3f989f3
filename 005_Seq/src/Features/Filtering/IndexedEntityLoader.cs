/*
 * Looks up signals and alerts by id through delegates, taken either from a document session or
 * from the caller.
 */
using Seq.Data.Alerting;
using Seq.Data.Signals;
using Seq.Metastore;

namespace Seq.Features.Filtering;

class IndexedEntityLoader
{
    private readonly Func<string, Signal> _loadSignal;
    private readonly Func<string, Alert> _loadAlert;

    public IndexedEntityLoader(DocumentSession session, Signal? modifiedSignal = null)
    {
        // When a modifiedSignal is given, it is returned for its own id in place of the stored
        // document, so filters are built from the in-memory version.
        _loadSignal = id => modifiedSignal != null && modifiedSignal.Id == id ? modifiedSignal : session.Load<Signal>(id);
        _loadAlert = session.Load<Alert>;
    }

    // ReSharper disable once UnusedMember.Global
    public IndexedEntityLoader(Func<string, Signal> loadSignal, Func<string, Alert>? loadAlert)
    {
        _loadSignal = loadSignal;
        // With no alert loader supplied, every LoadAlert call throws InvalidOperationException.
        _loadAlert = loadAlert ?? (_ => throw new InvalidOperationException("Alert indexes are not supported here."));
    }

    public Signal LoadSignal(string signalId) => _loadSignal(signalId);

    public Alert LoadAlert(string alertId) => _loadAlert(alertId);
}
