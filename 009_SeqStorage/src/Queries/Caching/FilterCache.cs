/*
 * Memoizes filter plans by expression text. A lookup miss parses and plans the text, then stores
 * the plan in a shared concurrent dictionary. Once that dictionary holds 100 entries, it is
 * replaced by an empty one.
 */
using System.Collections.Concurrent;
using Seq.Storage.Filters;
using Serilog;

namespace Seq.Storage.Queries.Caching
{
    class FilterCache
    {
        const int MaxEntries = 100;
        readonly ILogger _log = Log.ForContext<FilterCache>();
        ConcurrentDictionary<string, FilterPlan> _entries = new ConcurrentDictionary<string, FilterPlan>();

        public bool TryGetStrict(string expression, out FilterPlan result)
        {
            // Null, empty or whitespace text returns false with a null plan; every other path
            // returns true.
            if (string.IsNullOrWhiteSpace(expression))
            {
                result = null;
                return false;
            }

            // The field is read once, so the lookup, count check and add all use one dictionary
            // even if another thread swaps it.
            var cache = _entries;

            if (cache.TryGetValue(expression, out result))
            {
                _log.Verbose("Found cached filter for {Expression}", expression);
                return true;
            }

            var parsed = Filters.Expressions.FilterExpressionParser.ParseExact(expression);
            result = FilterPlanner.Plan(parsed);

            // Nothing is evicted singly: the 101st distinct expression lands in a fresh map
            // holding only itself.
            if (cache.Count >= MaxEntries)
                cache = _entries = new ConcurrentDictionary<string, FilterPlan>();

            // A concurrent caller may have stored the same key first; its plan stays cached, and
            // this call still returns its own plan.
            if (!cache.TryAdd(expression, result))
                _log.Debug("Lost a race to update the filter cache");

            return true;
        }
    }
}
