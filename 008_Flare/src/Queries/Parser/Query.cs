/*
 * Gathers the parsed parts of one query: a required select clause, a flag for reading from the
 * stream, and optional where, group by, having, order by, limit and for clauses. Two derived
 * properties read the for clause's options. ToString rebuilds the query text in a fixed clause
 * order, whatever order the clauses were given in.
 */
using System;
using System.Linq;

namespace Flare.Queries.Parser
{
    internal class Query
    {
        public GroupByClause GroupBy { get; }

        public HavingClause Having { get; }

        public OrderByClause OrderBy { get; }

        public LimitClause Limit { get; }

        public SelectClause Select { get; }

        public bool FromStream { get; }

        public WhereClause Where { get; }

        public ForClause For { get; }

        /// <summary>
        /// True only when a for clause exists and at least one of its options is a refresh option.
        /// </summary>
        public bool ForRefresh => For != null && For.Options.OfType<ForRefreshOption>().Any();

        /// <summary>
        /// Takes the interval of the first window option. It is null when there is no for clause or
        /// no window option.
        /// </summary>
        public TimeValue ForWindowInterval => For?.Options.OfType<ForWindowOption>().FirstOrDefault()?.Interval;

        public Query(SelectClause select, bool fromStream, WhereClause where = null, GroupByClause groupBy = null, HavingClause having = null, OrderByClause orderBy = null, LimitClause limit = null, ForClause @for = null)
        {
            Select = select ?? throw new ArgumentNullException(nameof(select));
            FromStream = fromStream;
            Where = where;
            GroupBy = groupBy;
            Having = having;
            OrderBy = orderBy;
            Limit = limit;
            For = @for;
        }

        public override string ToString()
        {
            string result = Select.ToString();
            // Each other clause prints when set, so a query without the stream keeps them all.
            if (FromStream)
            {
                result += " from stream";
            }
            if (Where != null) result += " " + Where;
            if (GroupBy != null) result += " " + GroupBy;
            if (Having != null) result += " " + Having;
            if (OrderBy != null) result += " " + OrderBy;
            if (Limit != null) result += " " + Limit;
            if (For != null) result += " " + For;
            return result;
        }
    }
}
