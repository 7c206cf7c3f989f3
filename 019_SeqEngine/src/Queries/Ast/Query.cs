/*
 * The parsed query: a required select clause plus optional into, from, where, group by, having,
 * order by, limit, for and explain parts. DumpFormat rebuilds query text: it prefixes any explain
 * mode, then appends each present clause in a fixed order. The debugger display relies on
 * DumpFormat because ToString always throws.
 */
using System;
using System.Diagnostics;

namespace Seq.Engine.Queries.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class Query
{
    public Query(
        SelectClause select,
        IntoClause? into = null,
        WhereClause? where = null,
        GroupByClause? groupBy = null,
        HavingClause? having = null,
        OrderByClause? orderBy = null,
        LimitClause? limit = null,
        ForClause? @for = null,
        ExplainClause? explain = null,
        FromClause? from = null)
    {
        Select = select ?? throw new ArgumentNullException(nameof(select));
        Where = where;
        GroupBy = groupBy;
        Having = having;
        OrderBy = orderBy;
        Limit = limit;
        For = @for;
        Into = into;
        Explain = explain;
        From = from;
    }

    public string DumpFormat
    {
        get
        {
            var s = Select.DumpFormat;
            // An explain value outside the three known modes throws rather than printing a query
            // without its prefix.
            s = (Explain switch
            {
                null => "",
                ExplainClause.Explain => "explain ",
                ExplainClause.Analyze => "explain analyze ",
                ExplainClause.Lower => "explain lower ",
                _ => throw new ArgumentOutOfRangeException(nameof(Explain), $"Unknown ExplainClause value {Explain}")
            }) + s;
            // Clauses are appended in this order whatever the constructor's parameter order. A
            // query with select, where and limit prints as `select … where … limit …`, and moving
            // a line here changes every dumped query.
            if (Into != null)  s += " " + Into.DumpFormat;
            if (From != null)  s += " " + From.DumpFormat;
            if (Where != null) s += " " + Where.DumpFormat;
            if (GroupBy != null) s += " " + GroupBy.DumpFormat;
            if (Having != null)  s += " " + Having.DumpFormat;
            if (OrderBy != null) s += " " + OrderBy.DumpFormat;
            if (Limit != null) s += " " + Limit.DumpFormat;
            if (For != null) s += " " + For.DumpFormat;
            return s;
        }
    }

    /// <summary>
    /// Always throws, so a query is never turned into text implicitly, for example by string
    /// interpolation. Callers must use DumpFormat or a display formatter.
    /// </summary>
    public override string ToString()
    {
        throw new NotSupportedException("Query types must be formatted using either `DumpFormat` or a display formatter.");
    }

    public GroupByClause? GroupBy { get; }
    public HavingClause? Having { get; }
    public OrderByClause? OrderBy { get; }
    public LimitClause? Limit { get; }
    public ExplainClause? Explain { get; }

    public SelectClause Select { get; }
    public IntoClause? Into { get; }
    public WhereClause? Where { get; }
    public ForClause? For { get; }

    public FromClause? From { get; }

    public bool IsExplain => Explain != null;
}
