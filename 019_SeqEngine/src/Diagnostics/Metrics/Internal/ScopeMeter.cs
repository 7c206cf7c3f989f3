using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Seq.Engine.Diagnostics.Metrics.Internal;

/// <summary>
/// Factory type to create an individual metrics scope.
/// </summary>
public sealed class ScopeMeter
{
    private readonly Type _metricsScope;
    private readonly string _scopeName;

    /// <summary>
    /// Throws unless the type carries a non-blank MetricsScope name.
    /// </summary>
    public ScopeMeter(Type metricsScope)
    {
        _metricsScope = metricsScope;

        if (metricsScope.GetCustomAttribute<MetricsScopeAttribute>()?.ScopeName is not { } scopeName || string.IsNullOrWhiteSpace(scopeName))
            throw new ArgumentException($"Type {_metricsScope.Name} should be annotated with a name using [MetricsScope].");

        _scopeName = scopeName;
    }


    /// <summary>Creates a counter of the value measured which is expected to be a cumulative sum.</summary>
    public Int64Counter CreateInt64Counter([CallerMemberName] string? instrumentPropertyName = null)
        => new(ReadDeclaration(instrumentPropertyName, typeof(Int64Counter), MetricKind.Counter));

    /// <summary>Creates a cumulative counter with one series for each distinct set of attribute values.</summary>
    public Int64Counter<TAttributes> CreateInt64Counter<TAttributes>([CallerMemberName] string? instrumentPropertyName = null)
        where TAttributes : IDeclaredMetricAttributes, IEquatable<TAttributes>
        => new(ReadDeclaration(instrumentPropertyName, typeof(Int64Counter<TAttributes>), MetricKind.Counter, TAttributes.Keys));

    /// <summary>Creates a histogram with one series for each distinct set of attribute values.</summary>
    public Histogram<TAttributes> CreateHistogram<TAttributes>([CallerMemberName] string? instrumentPropertyName = null)
        where TAttributes : IDeclaredMetricAttributes, IEquatable<TAttributes>
        => new(ReadDeclaration(instrumentPropertyName, typeof(Histogram<TAttributes>), MetricKind.Histogram, TAttributes.Keys));

    /// <summary>Creates a cumulative counter that also feeds every recorded value into a rate aggregator.</summary>
    public Int64AggregatingCounter CreateInt64AggregatingCounter([CallerMemberName] string? instrumentPropertyName = null)
        => new(ReadDeclaration(instrumentPropertyName, typeof(Int64AggregatingCounter), MetricKind.Counter));

    /// <summary>Creates a counter that can be incremented and decremented, such as an active request counter.</summary>
    public Int64UpDownCounter CreateUpDownCounter([CallerMemberName] string? instrumentPropertyName = null)
        => new(ReadDeclaration(instrumentPropertyName, typeof(Int64UpDownCounter), MetricKind.Point));

    /// <summary>Creates a gauge holding the most recently measured value; nothing is reported until a value is measured.</summary>
    public Int64Gauge CreateInt64Gauge([CallerMemberName] string? instrumentPropertyName = null)
        => new(ReadDeclaration(instrumentPropertyName, typeof(Int64Gauge), MetricKind.Point));
    

    /// <summary>Creates a gauge whose value is computed when it is read (be sure this has minimal cost).</summary>
    public Int64ComputedGauge CreateInt64ComputedGauge(Func<long?> compute, [CallerMemberName] string? instrumentPropertyName = null)
        => new(ReadDeclaration(instrumentPropertyName, typeof(Int64ComputedGauge), MetricKind.Point), compute);
    /// <summary>
    /// Like the int64 version: computed on each read, and a null result reports nothing.
    /// </summary>
    public DoubleComputedGauge CreateDoubleComputedGauge(Func<double?> compute, [CallerMemberName] string? instrumentPropertyName = null)
        => new(ReadDeclaration(instrumentPropertyName, typeof(DoubleComputedGauge), MetricKind.Point), compute);


    /// <summary>
    /// The caller's property name comes from CallerMemberName, so each factory must be called from
    /// the initializer of the property it creates; the property must be public, static, readable,
    /// of exactly the created type, and carry MetricInstrument and a non-blank Description, or an
    /// ArgumentException is thrown.
    /// </summary>
    private MetricDescriptor ReadDeclaration(string? instrumentPropertyName, Type resultType, MetricKind kind, IReadOnlyList<string>? attributeKeys = null)
    {
        ArgumentNullException.ThrowIfNull(instrumentPropertyName);
        attributeKeys ??= [];

        var property = _metricsScope.GetProperty(instrumentPropertyName, BindingFlags.Public | BindingFlags.Static);
        if (property == null || !property.CanRead || property.PropertyType != resultType)
            throw new ArgumentException($"The property {_metricsScope.Name}.{instrumentPropertyName} should be a readable, static property of type {resultType}.");

        var declaration = property.GetCustomAttribute<MetricInstrumentAttribute>()
            ?? throw new ArgumentException($"The property {_metricsScope.Name}.{instrumentPropertyName} must be annotated with `[MetricInstrument]`.");

        // The scope and the name is known already, what's left is its "description".
        if (property.GetCustomAttribute<DescriptionAttribute>()?.Description is not { } description || string.IsNullOrWhiteSpace(description))
            throw new ArgumentException($"The property {_metricsScope.Name}.{instrumentPropertyName} must be annotated with `[Description]`.");

        // The scope comes from the class attribute and the name from the property attribute, not
        // from the property name.
        return new MetricDescriptor(_scopeName, declaration.Name, kind, description, declaration.Unit, attributeKeys);
    }
}
