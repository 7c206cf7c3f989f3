/*
 * Turns each signal's non-empty TaggedProperties into Columns, replacing any existing columns.
 * Only signals that had tagged properties are stored.
 */
using System.Linq;
using Seq.Engine.Queries;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Signals.Migrations;

[Migration(600, "Tagged properties become signal columns")]
public class TaggedPropertiesToColumns : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var signal in session.LoadAll<Signal>())
        {
            if (signal.TaggedProperties?.Count > 0)
            {
                signal.Columns = signal.TaggedProperties?
                    .Where(tp => !string.IsNullOrWhiteSpace(tp.PropertyName))
                    .Select(tp => new SignalColumn(ToColumnExpression(tp.PropertyName)))
                    .ToList() ?? [];
                session.Store(signal);
            }
        }
    }

    static string ToColumnExpression(string propertyName)
    {
        // A name that QueryLanguage accepts is used as it is. Any other name becomes an
        // @Properties[...] accessor that holds the name as a formatted string literal.
        if (QueryLanguage.IsValidPropertyName(propertyName)) return propertyName;
        
        return $"@Properties[{QueryLanguage.FormatLiteralString(propertyName)}]";
    }
}
