/*
 * Collects clause fragments that callers add in any order, and Build writes them in a fixed order:
 * select columns, into, from, lateral joins, where, group by, having, limit, for. Fragments are
 * appended as given, without quoting or checking; only where and having predicates are parsed and
 * re-rendered through CombinedFilterBuilder and SeqExpressionFormatter, which merges several into
 * one conjunction. Build reads the collected state without clearing it, so a second call returns
 * the same text plus anything added since.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Seq.Data.Shared;
using Seq.Engine.Expressions.Formatting;
using Seq.Features.Alerting;
using Seq.Features.Filtering;

namespace Seq.Features.Alerting;

class UnsafeQueryBuilder
{
    readonly List<(string Value, string Label)> _columns = new();
    readonly List<string> _where = new();
    readonly List<(string Value, string Label, bool IsCaseInsensitive)> _groupBy = new();
    readonly List<string> _having = new();
    readonly List<string> _for = new();
    readonly List<(string SetFunctionCall, string Alias)> _joins = new();
    /// <summary>
    /// Null means no into clause is written, and Into(null) removes an earlier variable.
    /// </summary>
    string _intoVariableName;
    /// <summary>
    /// Nullable so that a query can be built with no from clause.
    /// </summary>
    DataSource? _dataSource;

    /// <summary>
    /// A null label writes the column with no as alias.
    /// </summary>
    public void Select(string value, string label = null)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        _columns.Add((value, label));
    }

    public void From(DataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public void Join(string setFunctionCall, string alias)
    {
        if (setFunctionCall == null) throw new ArgumentNullException(nameof(setFunctionCall));
        if (alias == null) throw new ArgumentNullException(nameof(alias));
        _joins.Add((setFunctionCall, alias));
    }

    public void Into(string variable)
    {
        _intoVariableName = variable;
    }

    public void Where(string predicate)
    {
        if (predicate == null) throw new ArgumentNullException(nameof(predicate));
        _where.Add(predicate);
    }

    public void GroupBy(string grouping, string label, bool isCaseInsensitive)
    {
        if (grouping == null) throw new ArgumentNullException(nameof(grouping));
        _groupBy.Add((grouping, label, isCaseInsensitive));
    }

    /// <summary>
    /// The interval goes through DurationMoniker, so five minutes becomes time(5m) and 90 minutes
    /// time(90m); this bucket never gets a label or ci.
    /// </summary>
    public void GroupBy(TimeSpan interval)
    {
        _groupBy.Add(("time(" + DurationMoniker.FromTimeSpan(interval) + ")", null, false));
    }

    public void Having(string predicate)
    {
        if (predicate == null) throw new ArgumentNullException(nameof(predicate));
        _having.Add(predicate);
    }

    /// <summary>
    /// Written as limit N whenever it is non-null; the value is not range-checked.
    /// </summary>
    public int? Limit { get; set; }

    public void For(string directive)
    {
        if (directive == null) throw new ArgumentNullException(nameof(directive));
        _for.Add(directive);
    }

    public string Build()
    {
        var sb = new StringBuilder(140);

        sb.Append("select");
        // The separator starts as a space and becomes a comma after the first column, giving
        // select a, b as x, c; with no columns the text is just select followed by the later
        // clauses.
        var separator = " ";

        foreach (var (value, label) in _columns)
        {
            sb.Append($"{separator}{value}");
            separator = ", ";

            if (label != null)
                sb.Append($" as {label}");
        }

        if (_intoVariableName != null)
            sb.Append($" into {_intoVariableName}");

        // A DataSource whose ToString is Stream renders as from stream.
        if (_dataSource != null)
            sb.Append($" from {_dataSource.ToString().ToLowerInvariant()}");

        foreach (var (setFunctionCall, alias) in _joins)
            sb.Append($" lateral {setFunctionCall} as {alias}");

        if (_where.Any())
        {
            // Each predicate is intersected, so two Where calls such as a > 1 and b = 2 come out
            // as one formatted conjunction.
            var combined = new CombinedFilterBuilder();
            foreach (var w in _where)
                combined.Intersect(w);

            sb.Append($" where {SeqExpressionFormatter.Format(combined.Build())}");
        }

        if (_groupBy.Any())
        {
            sb.Append(" group by");

            var sep = " ";
            foreach (var (grouping, label, isCaseInsensitive) in _groupBy)
            {
                sb.Append($"{sep}{grouping}");
                sep = ", ";

                if (label != null)
                    sb.Append($" as {label}");

                // ci follows any alias, as in group by @Level as level ci.
                if (isCaseInsensitive)
                    sb.Append(" ci");
            }
        }

        if (_having.Any())
        {
            var combined = new CombinedFilterBuilder();
            foreach (var h in _having)
                combined.Intersect(h);

            sb.Append($" having {SeqExpressionFormatter.Format(combined.Build())}");
        }

        if (Limit != null)
            sb.Append($" limit {Limit}");

        // Directives come after limit, comma-separated behind a single for.
        if (_for.Any())
        {
            sb.Append(" for");

            var sep = " ";
            foreach (var f in _for)
            {
                sb.Append($"{sep}{f}");
                sep = ", ";
            }
        }

        return sb.ToString();
    }
}
