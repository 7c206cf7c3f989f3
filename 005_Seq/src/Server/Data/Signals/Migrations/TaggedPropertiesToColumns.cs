/*
 * A migration that turns each signal's tagged property names into column expressions. Only signals
 * with at least one tagged property are rewritten and stored.
 */
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Seq.Engine.Queries;

namespace Seq.Server.Data.Signals.Migrations;

[Migration(600, Description)]
public class TaggedPropertiesToColumns : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var (_, signal) in session.Enumerate<Signal>())
        {
            // A null or empty TaggedProperties leaves the signal unchanged and unstored.
            if (signal.TaggedProperties?.Count > 0)
            {
                // Replaces Columns outright rather than merging, skips blank property names, and
                // leaves TaggedProperties as they were.
                signal.Columns = signal.TaggedProperties
                    ?.Where(tp => !string.IsNullOrWhiteSpace(tp.PropertyName))
                    .Select(tp => new SignalColumn(ToColumnExpression(tp.PropertyName!)))
                    .ToList() ?? new List<SignalColumn>();

                session.Store(signal);
            }
        }
    }

    const string Description = "Tagged properties become signal columns";

    static string ToColumnExpression(string propertyName)
    {
        return QueryLanguage.IsValidPropertyName(propertyName) ?
            propertyName :
            $"@Properties[{QueryLanguage.FormatLiteralString(propertyName)}]";
    }
}
