/*
 * Parses filter expressions into plans and memoizes them by exact expression text in a concurrent
 * dictionary shared by callers. Blank input returns false with no plan; any other input returns
 * true with a cached or freshly planned result.
 */
using System.Collections.Concurrent;
using Flare.Expressions;
using Flare.Expressions.Ast;
using Flare.Expressions.Parser;
using Serilog;

namespace Flare.Queries.Caching;

internal class FilterCache {
    private ConcurrentDictionary<string, FilterPlan> _entries = new();

    private readonly ILogger _log = Log.ForContext<FilterCache>();

    private const int MaxEntries = 100;

    public bool TryGetStrict(string expression, out FilterPlan result) {
        if (string.IsNullOrWhiteSpace(expression)) {
            result = null;
            return false;
        }
        // Reading the field once makes the lookup, the size check and the insert act on the same
        // dictionary.
        var entries = _entries;

        if (entries.TryGetValue(expression, out result)) {
            _log.Verbose("Found cached filter for {Expression}", expression);
            return true;
        }

        var parsed = FlareExpressionParser.ParseExactFilter(expression);
        result = FilterPlanner.Plan(parsed);
        // At 100 entries the whole cache is dropped for an empty dictionary instead of evicting
        // single entries.
        if (entries.Count >= MaxEntries) {
            entries = _entries = new();
        }
        if (!entries.TryAdd(expression, result)) {
            _log.Debug("Lost a race to update the filter cache");
        }
        return true;
    }
}
