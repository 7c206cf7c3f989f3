/*
 * Represents a parsed query as an immutable set of clauses, where only the select clause is
 * required and every other clause may be null. The FOR clause's options are exposed through
 * derived flags and a window interval. DumpFormat rebuilds the query text by appending each clause
 * that is present after the select, in a fixed order, while ToString throws instead of formatting.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Flare.Queries.Ast
{
    /// <summary>
    /// The debugger shows DumpFormat here because ToString throws.
    /// </summary>
    [DebuggerDisplay("{DumpFormat}")]
    public class Query
    {
        public GroupByClause GroupBy { get; }
        public HavingClause Having { get; }
        public OrderByClause OrderBy { get; }
        public LimitClause Limit { get; }
        public SelectClause Select { get; }
        public IntoClause Into { get; }
        public bool FromStream { get; }
        public WhereClause Where { get; }
        public ForClause For { get; }

        /// <summary>
        /// False when there is no FOR clause; otherwise true if any of its options is a refresh
        /// option.
        /// </summary>
        public bool ForRefresh => For?.Options.OfType<ForRefreshOption>().Any() ?? false;

        public bool ForSerial => For?.Options.OfType<ForSerialOption>().Any() ?? false;

        /// <summary>
        /// Takes the interval of the first window option only; null when there is no FOR clause or
        /// no window option.
        /// </summary>
        public TimeValue ForWindowInterval => For?.Options.OfType<ForWindowOption>().FirstOrDefault()?.Interval;

        public Query(
            SelectClause select,
            IntoClause into = null,
            bool fromStream = false,
            WhereClause where = null,
            GroupByClause groupBy = null,
            HavingClause having = null,
            OrderByClause orderBy = null,
            LimitClause limit = null,
            ForClause @for = null)
        {
            // A null select throws, so DumpFormat can read Select without a check; the other
            // clauses are stored as given, with null meaning absent.
            Select = select ?? throw new ArgumentNullException(nameof(select));
            FromStream = fromStream;
            Where = where;
            GroupBy = groupBy;
            Having = having;
            OrderBy = orderBy;
            Limit = limit;
            For = @for;
            Into = into;
        }

        public string DumpFormat
        {
            get
            {
                // Builds the query text in clause order: select, into, from stream, then the
                // clauses that follow it, each written when set.
                var query = Select.DumpFormat;

                if (Into != null)
                {
                    query += " " + Into.DumpFormat;
                }

                if (FromStream)
                {
                    query += " from stream";
                }

                if (Where != null) query += " " + Where.DumpFormat;
                if (GroupBy != null) query += " " + GroupBy.DumpFormat;
                if (Having != null) query += " " + Having.DumpFormat;
                if (OrderBy != null) query += " " + OrderBy.DumpFormat;
                if (Limit != null) query += " " + Limit.DumpFormat;
                if (For != null) query += " " + For.DumpFormat;

                return query;
            }
        }

        public override string ToString()
        {
            // This is deliberate - I want to ensure the Serilog DumpFormat approach is used
            // and not the builtin ToString (which uses the debugger representation)

            throw new NotSupportedException("Query types must be formatted using either `DumpFormat` or a display formatter.");
        }
    }
}
