using System;
using System.Threading;

namespace Flare.Workers
{
    /// <summary>
    /// One piece of work running in the pool. When individually cancellable, it has its own token
    /// linked to the pool's; otherwise only stopping the pool cancels it.
    /// </summary>
    public class Worker : IDisposable
    {
        readonly CancellationTokenSource? _cancellationTokenSource;

        public Worker(Guid id, DateTime startedAtUtc, string description, CancellationToken cancel, bool supportIndividualCancellation)
        {
            Id = id;
            StartedAtUtc = startedAtUtc;
            Description = description ?? throw new ArgumentNullException(nameof(description));
            if (supportIndividualCancellation)
            {
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                CancellationToken = _cancellationTokenSource.Token;
            }
            else
            {
                CancellationToken = cancel;
            }
        }

        public Guid Id { get; }
        public string Description { get; }
        public DateTime StartedAtUtc { get; }
        public CancellationToken CancellationToken { get; }

        public void Dispose()
        {
            _cancellationTokenSource?.Dispose();
        }
    }
}
