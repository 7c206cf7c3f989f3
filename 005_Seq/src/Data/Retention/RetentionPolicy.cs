/*
 * Stores one retention rule: a retention time, an optional RemovedSignalExpression, an optional
 * data source and the ID of its RetentionPolicyBookmark.
 */
using Seq.Api.Model.Shared;
using Seq.Data.Signals.Expressions;
using DataSource = Seq.Data.Shared.DataSource;
#pragma warning disable CS0618

namespace Seq.Data.Retention;

public class RetentionPolicy : Document
{
    [Obsolete("Persistence constructor")]
    public RetentionPolicy()
    {
    }

    public RetentionPolicy(TimeSpan retentionTime, string bookmarkId)
    {
        RetentionTime = retentionTime;
        // The public constructor requires a bookmark ID; only the persistence constructor can
        // leave it null.
        BookmarkId = bookmarkId ?? throw new ArgumentNullException(nameof(bookmarkId));
    }

    public TimeSpan RetentionTime { get; set; }
    public SignalExpression? RemovedSignalExpression { get; set; }
    
    public DataSource? DataSource { get; set; }

    public string? BookmarkId { get; set; }
}
