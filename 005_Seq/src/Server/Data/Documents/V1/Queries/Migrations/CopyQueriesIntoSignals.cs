/*
 * Creates one signal per stored query and stores it under an id derived from the query key. The
 * signal carries the query's title, its tagged properties and properties of interest as tagged
 * properties, and its requirements as signal filters. The queries themselves are neither changed
 * nor removed.
 */
using System.Linq;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.Signals.Migrations;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.V1.Queries.Migrations
{
    [Migration(200, "Make queries into signals")]
    class CopyQueriesIntoSignals : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var kvp in session.Enumerate<Query>())
            {
                var signal = new Signal(kvp.Value.Title);
                signal.Description = "Migrated from query " + kvp.Key + ".";

                // Names that are already tagged are collected first, so a property of interest
                // with the same name is not added a second time.
                var taggedPropertyNames = new System.Collections.Generic.HashSet<string>(kvp.Value.TaggedProperties.Select(t => t.PropertyName));
                foreach (var taggedProperty in kvp.Value.TaggedProperties)
                {
                    taggedPropertyNames.Add(taggedProperty.PropertyName);
                    signal.TaggedProperties.Add(new Signals.TaggedProperty(taggedProperty.PropertyName));
                }

                // Only the property name carries over, not EventTypeHash; tagged A plus interests
                // A and B give tagged properties A and B.
                foreach (var propertyOfInterest in kvp.Value.PropertiesOfInterest)
                {
                    if (!taggedPropertyNames.Contains(propertyOfInterest.PropertyName))
                    {
                        signal.TaggedProperties.Add(new Signals.TaggedProperty(propertyOfInterest.PropertyName));
                    }
                }

                foreach (var requirement in kvp.Value.Requirements)
                {
                    var filter = SignalMigration.EventFilterToSignalFilter(requirement);
                    signal.Filters.Add(filter);
                }

                // "query-3" becomes "signal-q3", the same id other migrations derive from a query
                // id, and Store writes the signal under that id as its key.
                signal.Id = SignalMigration.MakeSignalIdFromQueryId(kvp.Key);

                session.Store(signal.Id, signal);
                Log.Debug("Query {QueryId} was copied into signal {SignalId}", kvp.Key, signal.Id);
            }
        }
    }
}
