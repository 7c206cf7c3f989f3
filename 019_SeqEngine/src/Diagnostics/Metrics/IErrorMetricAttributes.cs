/*
 * Declared attributes able to return their own type with an error type.
 */
namespace Seq.Engine.Diagnostics.Metrics;

public interface IErrorMetricAttributes<out TSelf> : IDeclaredMetricAttributes where TSelf : IErrorMetricAttributes<TSelf>, IDeclaredMetricAttributes
{
    TSelf WithErrorType(string errorType);
}
