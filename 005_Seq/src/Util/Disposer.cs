using Serilog;

namespace Seq.Util;

static class Disposer
{
    /// <summary>
    /// Dispose the given resource, suppressing any error by logging a warning. This is used during unwinding or final
    /// cleanup operations, where it is better to log an exception rather than generate a secondary exception or
    /// abandon further clean-up steps of dubious value.
    /// </summary>
    /// <param name="resource">The disposable held by the caller.</param>
    /// <typeparam name="T">The expected type of the disposable.</typeparam>
    public static void TryDispose<T>(T? resource)
        where T : class, IDisposable
    {
        try
        {
            // A null resource is a no-op and logs nothing.
            resource?.Dispose();
        }
        catch (Exception ex)
        {
            // When Dispose throws, the log names the runtime type if known and otherwise falls
            // back to T.
            Log.Warning(ex, "Exception raised when disposing a {DisposableType} during unwinding or cleanup", resource?.GetType() ?? typeof(T));
        }
    }

    /// <summary>
    /// Async-dispose the given resource, suppressing any error by logging a warning. This is used during unwinding or
    /// final cleanup operations, where it is better to log an exception rather than generate a secondary exception or
    /// abandon further clean-up steps of dubious value.
    /// </summary>
    /// <param name="resource">The disposable held by the caller.</param>
    /// <typeparam name="T">The expected type of the disposable.</typeparam>
    public static async ValueTask TryDisposeAsync<T>(T? resource)
        where T : class, IDisposable
    {
        try
        {
            // Async disposal is preferred when available; otherwise the method falls back to
            // synchronous Dispose.
            if (resource is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync();
            else
                resource?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Exception raised when async-disposing a {DisposableType} during unwinding or cleanup", resource?.GetType() ?? typeof(T));
        }
    }
}
