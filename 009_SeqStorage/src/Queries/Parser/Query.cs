/*
 * Parsed query tree: a required select clause, a from-stream flag, optional where, group by,
 * having, order by and limit clauses, and a refresh flag. ToString rebuilds query text from these
 * parts, each clause adding its own keyword.
 */
using System;

namespace Seq.Storage.Queries.Parser
{
    class Query
    {
        public Query(
            SelectClause select,
            bool fromStream,
            WhereClause where = null,
            GroupByClause groupBy = null,
            HavingClause having = null,
            OrderByClause orderBy = null,
            LimitClause limit = null,
            bool forRefresh = false)
        {
            // Only the select clause is checked for null; each other clause may be null, meaning
            // it is absent.
            if (@select == null) throw new ArgumentNullException("select");

            Select = @select;
            FromStream = fromStream;
            Where = where;
            GroupBy = groupBy;
            Having = having;
            OrderBy = orderBy;
            Limit = limit;
            ForRefresh = forRefresh;
        }

        public GroupByClause GroupBy { get; }

        public HavingClause Having { get; }

        public OrderByClause OrderBy { get; }

        public LimitClause Limit { get; }

        public SelectClause Select { get; }

        public bool FromStream { get; }

        public WhereClause Where { get; }

        public bool ForRefresh { get; }

        /// <summary>
        /// Clauses after "from stream" are written when set, also when FromStream is false, in the
        /// fixed order where, group by, having, order by, limit.
        /// </summary>
        public override string ToString()
        {
            // Example: with FromStream true and only a Where set, the result is the select text, "
            // from stream", then a space and the where text, such as "where X".
            var result = Select.ToString();
            if (FromStream)
            {
                result += " from stream";
            }
            if (Where != null)
                result += " " + Where;
            if (GroupBy != null)
                result += " " + GroupBy;
            if (Having != null)
                result += " " + Having;
            if (OrderBy != null)
                result += " " + OrderBy;
            if (Limit != null)
                result += " " + Limit;

            return result;
        }
    }
}
