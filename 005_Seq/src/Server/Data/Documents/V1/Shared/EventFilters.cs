/*
 * Builds one filter expression from a view's requirements, a query's requirements and an extra
 * filter. Blank entries are dropped, each remaining one is wrapped in parentheses, and they are
 * joined with &&.
 */
namespace Seq.Server.Data.Documents.V1.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Seq.Server.Data.Documents.V1.Queries;
    using Seq.Server.Data.Documents.V1.Views;

    [Obsolete("Use SignalFilters")]
    static class EventFilters
    {
        /// <summary>
        /// All arguments are optional; when they are all null, or give only blank filters, the
        /// result is null.
        /// </summary>
        public static string Combine(View view = null, Query query = null, string filter = null)
        {
            var inputs = new List<string>();

            if (view != null)
            {
                inputs.AddRange(view.Requirements.Select(f => f.Filter));
            }

            if (query != null)
            {
                inputs.AddRange(query.Requirements.Select(f => f.Filter));
            }

            if (filter != null)
            {
                inputs.Add(filter);
            }

            return Conjunction(inputs);
        }

        static string Conjunction(IEnumerable<string> filters)
        {
            string[] success = Cleanse(filters);
            // A view requirement "A==1" and a filter "B>2" give "(A==1)&&(B>2)".
            return success.Any() ? "(" + string.Join(")&&(", success) + ")" : null;
        }

        static string[] Cleanse(IEnumerable<string> filters)
        {
            var success = filters.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            return success;
        }
    }
}
