using System.Diagnostics.CodeAnalysis;
using System.Net;
using Seq.Api.Model.Diagnostics;
using Seq.Api.Model.Inputs;
using Seq.Api.Model.LogEvents;
using Seq.Api.Model.Metrics;
using Seq.Api.Model.Shared;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Features.Filtering;
using ApiPermission = Seq.Api.Model.Security.Permission;
using DescriptiveFilter = Seq.Data.Shared.DescriptiveFilter;
using Permission = Seq.Data.Security.Permission;

namespace Seq.Web.Api.Shared;

static class MappingExtensions
{
    public static DescriptiveFilterPart ToApiType(this DescriptiveFilter filter)
    {
        return new DescriptiveFilterPart
        {
            Description = filter.Description,
            DescriptionIsExcluded = filter.DescriptionIsExcluded,
            Filter = filter.Filter,
            FilterNonStrict = filter.FilterNonStrict,
        };
    }

    /// <summary>
    /// Blank or whitespace-only Description and FilterNonStrict become null in the document; Filter
    /// itself is copied unchanged.
    /// </summary>
    public static DescriptiveFilter ToDocument(this DescriptiveFilterPart part)
    {
        var filter = new DescriptiveFilter(part.Filter)
        {
            Description = string.IsNullOrWhiteSpace(part.Description) ? null : part.Description,
            DescriptionIsExcluded = part.DescriptionIsExcluded,
            FilterNonStrict = string.IsNullOrWhiteSpace(part.FilterNonStrict) ? null : part.FilterNonStrict,
        };

        return filter;
    }

    public static HashSet<ApiPermission> ToApiPermissions(this IEnumerable<Permission> permissions)
    {
        // Maps by member name, so each data permission needs a same-named API member or Enum.Parse
        // throws ArgumentException; duplicates collapse in the HashSet.
        return permissions.Select(p => Enum.Parse<ApiPermission>(p.ToString())).ToHashSet();
    }

    public static Permission ToDataPermission(this ApiPermission permission)
    {
        // Setup is rejected with a 400 before the name-based parse; any other API name missing
        // from the data enum makes Enum.Parse throw.
        if (permission == ApiPermission.Setup)
            throw new BadRequestException(
                "The `Setup` permission is obsolete. Consider `Project`, `Organization`, or `System` instead.",
                HttpStatusCode.BadRequest);

        return Enum.Parse<Permission>(permission.ToString());
    }

    public static InputSettingsPart ToApiType(this Data.Inputs.InputSettings document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var part = new InputSettingsPart();

        if (document.MinimumLevel != null)
            part.MinimumLevel = (LogEventLevel?)document.MinimumLevel.Value;

        part.UseServerTimestamps = document.UseServerTimestamps;

        part.AppliedProperties = document.AppliedProperties.Select(p => new EventPropertyPart(p.Name, p.Value)).ToList();

        if (document.Filter != null)
            part.Filter = document.Filter.ToApiType();

        return part;
    }

    public static Data.Inputs.InputSettings ToDocument(this InputSettingsPart part)
    {
        ArgumentNullException.ThrowIfNull(part);

        var document = new Data.Inputs.InputSettings();

        if (part.MinimumLevel == null)
            document.MinimumLevel = null;
        else
            document.MinimumLevel = (Serilog.Events.LogEventLevel?)part.MinimumLevel.Value;

        document.AppliedProperties = part.AppliedProperties.Select(p => new Data.Shared.EventProperty(p.Name) { Value = p.Value }).ToList();

        document.UseServerTimestamps = part.UseServerTimestamps;

        // A filter is stored only when its Filter text is non-blank; a part with a description but
        // empty filter text is saved as no filter at all.
        if (!string.IsNullOrWhiteSpace(part.Filter?.Filter))
            document.Filter = part.Filter.ToDocument();
        else
            document.Filter = null;

        return document;
    }

    public static InputMetricsPart ToApiType(this Features.Inputs.InputMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);

        // Event rates are truncated to int, so 12.9 events per minute is reported as 12; the byte
        // and invalid-payload rates are assigned without that cast.
        var part = new InputMetricsPart
        {
            ArrivedEventsPerMinute = (int)metrics.ArrivedEvents.RatePerMinute,
            IngestedEventsPerMinute = (int)metrics.IngestedEvents.RatePerMinute,
            IngestedBytesPerMinute = metrics.IngestedBytes.RatePerMinute,
            InvalidPayloadsPerMinute = metrics.InvalidPayloads.RatePerMinute
        };
        return part;
    }

    public static MeasurementTimeseriesPart ToApiType(this Engine.Diagnostics.Counters.RateHistogram document)
    {
        // The interval is truncated to whole milliseconds, e.g. 1.5 ms becomes 1.
        return new MeasurementTimeseriesPart
        {
            MeasuredFrom = document.MeasuredFrom,
            MeasurementIntervalMilliseconds = (ulong)document.MeasurementInterval.TotalMilliseconds,
            Measurements = document.Measurements,
        };
    }

    public static DimensionFilterPart ToApiType(this Data.Metrics.DimensionFilter document)
    {
        // Operator and Value are asserted non-null with !, and the operator is cast by numeric
        // value between the data and API enums.
        var part = new DimensionFilterPart
        {
            Accessor = document.Accessor,
            Operator = (DimensionFilterOperator)document.Operator!,
            Value = document.Value!,
        };
        return part;
    }

    public static Data.Metrics.DimensionFilter ToDocument(this DimensionFilterPart apiType)
    {
        // A null accessor fails with "An accessor is required."; a non-null one that doesn't parse
        // fails with the expression-specific 400 from ValidateStrictExpression.
        var document = new Data.Metrics.DimensionFilter
        {
            Accessor = ValidateStrictExpression(apiType.Accessor, "accessor") ?? throw new BadRequestException("An accessor is required.", HttpStatusCode.BadRequest),
            Operator = (Data.Metrics.DimensionFilterOperator)apiType.Operator,
            Value = apiType.Value!,
        };

        return document;
    }

    public static StandaloneMetricPart ToApiType(this Data.Metrics.PinnedMetric document)
    {
        var apiType = new StandaloneMetricPart();

        // The condition is keyed by the metric's Name, falling back to Accessor when no name is
        // set.
        apiType.Metric = new MetricPart
        {
            Accessor = document.Accessor,
            Kind = document.Kind!,
            Condition = ConstructCondition(
                document.Name ?? document.Accessor,
                document.Kind!,
                document.Unit,
                document.NonGroupingCondition,
                document.GroupKeyExpressions,
                document.GroupKeyValues),
            GroupKey = document.GroupKeyValues.ToList(),
            Description = document.Description,
            Name = document.Name,
            Unit = document.Unit,
        };
        apiType.GroupKeyExpressions = document.GroupKeyExpressions;
        apiType.NonGroupingCondition = document.NonGroupingCondition;
        // A missing preference stays null; otherwise it is cast by numeric value to the API enum.
        apiType.AggregationPreference = document.AggregationPreference switch
        {
            null => null,
            _ => (MetricAggregationPreference)document.AggregationPreference,
        };
        // The ToApiType method group resolves by element type: dimension filters use the
        // DimensionFilter overload and expression filters the DescriptiveFilter one.
        apiType.DisplayDimensionFilters = document.DisplayDimensionFilters.Select(ToApiType).ToList();
        apiType.DisplayExpressionFilters = document.DisplayExpressionFilters.Select(ToApiType).ToList();
        apiType.DisplayGroupKeyExpressions = document.DisplayGroupKeyExpressions.ToList();
        apiType.UseLogarithmicScale = document.UseLogarithmicScale;
        apiType.ShowZero = document.ShowZero;

        return apiType;
    }

    public static Data.Metrics.PinnedMetric ToDocument(this StandaloneMetricPart apiType)
    {
        // Unlike the DimensionFilter mapping, a null accessor is accepted here and stored as null;
        // only a non-null invalid one is rejected.
        var document = new Data.Metrics.PinnedMetric
        {
            Accessor = ValidateStrictExpression(apiType.Metric.Accessor, "accessor"),
            Kind = apiType.Metric.Kind
        };
        document.GroupKeyValues = apiType.Metric.GroupKey.ToList();
        document.Description = apiType.Metric.Description;
        document.Name = apiType.Metric.Name;
        document.Unit = apiType.Metric.Unit;
        // Each expression is validated as ToList enumerates, so the first invalid one throws a 400
        // naming its role, such as "group key".
        document.GroupKeyExpressions = apiType.GroupKeyExpressions.Select(k => ValidateStrictExpression(k, "group key")).ToList();
        document.NonGroupingCondition = ValidateStrictExpression(apiType.NonGroupingCondition, "non-grouping condition");
        document.AggregationPreference = apiType.AggregationPreference switch
        {
            null => null,
            _ => (Data.Metrics.MetricAggregationPreference)apiType.AggregationPreference,
        };
        document.DisplayDimensionFilters = apiType.DisplayDimensionFilters.Select(ToDocument).ToList();
        // Display filters are checked for valid syntax first, then converted, which also turns
        // their blank descriptions into null.
        document.DisplayExpressionFilters = apiType.DisplayExpressionFilters.Select(f => { ValidateStrictExpression(f.Filter, "display filter"); return f; }).Select(ToDocument).ToList();
        document.DisplayGroupKeyExpressions = apiType.DisplayGroupKeyExpressions.Select(k => ValidateStrictExpression(k, "display grouping")).ToList();
        document.UseLogarithmicScale = apiType.UseLogarithmicScale;
        document.ShowZero = apiType.ShowZero;

        return document;
    }

    /// <summary>
    /// Returns the expression unchanged when it parses as a query expression, returns null for null
    /// input, and otherwise throws a 400 carrying the parser's message; the attribute tells the
    /// compiler that a non-null input yields a non-null result.
    /// </summary>
    [return: NotNullIfNotNull(nameof(expression))]
    static string? ValidateStrictExpression(string? expression, string description)
    {
        if (expression == null)
            return null;

        if (!UserExpressionSyntax.TryParseQueryExpression(expression, out _, out var message))
            throw new BadRequestException($"The {description} expression is not valid. {message}", HttpStatusCode.BadRequest);

        return expression;
    }

    static string ConstructCondition(
        string name,
        string kind,
        string? unit,
        string? nonGroupingCondition,
        List<string>? groupKeyExpressions,
        List<object?> groupKeyValues)
    {
        // Every clause below tests the entry for this metric's name under the Definitions
        // property.
        var match = new SeqPropertyExpression("Definitions", true).OpElementAt(name);
        var combined = new CombinedFilterBuilder();

        // Requires the definition's kind to equal the metric kind, and its unit to equal the
        // metric unit, or to be null when the metric has none.
        combined.Intersect(match.OpElementAt("kind").OpEqual(new SeqConstantExpression(kind)));

        var unitElement = match.OpElementAt("unit");
        combined.Intersect(unit == null ? unitElement.OpIsNull() : unitElement.OpEqual(new SeqConstantExpression(unit)));

        if (nonGroupingCondition != null)
        {
            // The raw non-grouping text is first built by its own builder, then intersected as one
            // expression with the clauses above.
            var builder = new CombinedFilterBuilder();
            builder.Intersect(nonGroupingCondition);
            combined.Intersect(builder.Build());
        }

        // Zip pairs expressions with values by position and stops at the shorter list, so extra
        // values or expressions are ignored.
        foreach (var (groupExpression, groupValue) in groupKeyExpressions.Zip(groupKeyValues))
        {
            // One unparseable group expression replaces the whole condition with the literal
            // @Undefined rather than throwing.
            if (!UserExpressionSyntax.TryParseQueryExpression(groupExpression, out var expr, out _))
                return "@Undefined";

            // With expression Host and value "web1" this adds Host = 'web1'; a null value adds a
            // Host is-null test instead.
            combined.Intersect(groupValue == null ? expr.OpIsNull() : expr.OpEqual(new SeqConstantExpression(groupValue)));
        }

        // For name cpu, kind gauge, no unit and no other clauses, the result joins the kind =
        // 'gauge' test and the unit is-null test on Definitions' cpu entry, formatted as
        // expression text.
        return SeqExpressionFormatter.Format(combined.Build());
    }
}
