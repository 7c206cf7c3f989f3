/*
 * Carries the optional error-type attribute for one metric recording: a null error type marks
 * success and yields no attributes, while a failure records the exception's error-type string
 * under the single key error.type.
 */
using System.Collections.Frozen;

namespace Seq.Engine.Diagnostics.Metrics;

/// <param name="ErrorType">
/// see <a href="https://opentelemetry.io/docs/specs/semconv/registry/attributes/error/#error-type"/>
/// </param>
public readonly record struct FallibleAttributes(string? ErrorType = null) : IErrorMetricAttributes<FallibleAttributes>
{
    public static IReadOnlyList<string> Keys { get; } = ["error.type"];

    /// <summary>
    /// The default value, whose ErrorType is null.
    /// </summary>
    public static FallibleAttributes Success => field;

    public static FallibleAttributes Failure(Exception exception) =>
        new(ErrorTypes.Of(exception));

    public IEnumerable<KeyValuePair<string, object>> GetAttributes() =>
        ErrorType is null ? [] : new[] { new KeyValuePair<string, object>("error.type", ErrorType) };

    public FallibleAttributes WithErrorType(string? errorType) => this with { ErrorType = errorType };
}
