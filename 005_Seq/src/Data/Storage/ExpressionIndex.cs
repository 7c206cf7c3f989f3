/*
 * A stored expression index with its expression, kind, encoding, optional Description and IndexId.
 */
using Seq.Engine.Indexes;
using Seq.Metastore;

namespace Seq.Data.Storage;

public class ExpressionIndex : Document
{
    [Obsolete("Persistence constructor")]
    public ExpressionIndex() => Expression = null!;

    public ExpressionIndex(string expression, IndexKind kind, IndexEncoding encoding)
    {
        Expression = expression;
        Kind = kind;
        Encoding = encoding;
        // Each new instance gets a random IndexId. AssignExpressionIndexIds later replaces it for
        // the TraceId and EventType indexes.
        IndexId = Guid.NewGuid();
    }

    public Guid IndexId { get; set; }
    public string Expression { get; set; }
    public IndexKind Kind { get; set; }
    public IndexEncoding Encoding { get; set; }
    public string? Description { get; set; }
}
