/*
 * Defines a titled, versioned dashboard that holds a list of charts, an optional owner id, a
 * protection flag and a dashboard-level signal expression. Title must not be blank, and Version
 * starts at 1.
 */
using Seq.Server.Data.Signals.Expressions;

namespace Seq.Server.Data.Dashboarding;

public class Dashboard : Document, ISharableDocument, IVersionedDocument, IProtectableDocument, ITitledDocument
{
    string _title;

    [Obsolete("Persistence constructor")]
    public Dashboard() {}

    /// <summary>
    /// Only this constructor sets Charts to an empty list; the persistence constructor leaves it
    /// null.
    /// </summary>
    public Dashboard(string title)
    {
        Title = title;
        Charts = new();
    }

    public string Title { 
        get => _title;
        set => _title = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A title is required.") : value;
    }

    public string? OwnerId { get; set; }

    public int Version { get; set; } = 1;

    public bool IsProtected { get; set; }

    public SignalExpression? SignalExpression { get; set; }

    public List<Chart>? Charts { get; set; }
}
