/*
 * Holds the identity, owner and cancellation token of one piece of background work. When
 * individual cancellation is enabled it links a private token source to the supplied token, so the
 * work can be cancelled on its own or together with the parent. Dispose releases that source.
 */
using System;
using System.Threading;

namespace Seq.Engine.Workers;

public class Worker : IDisposable
{
    readonly CancellationTokenSource? _cancellationTokenSource;

    public Worker(
        Guid id,
        DateTime startedAtUtc,
        string description,
        CancellationToken cancel,
        bool supportIndividualCancellation,
        string? ownerUserId = null,
        string? principalId = null)
    {
        Id = id;
        StartedAtUtc = startedAtUtc;
        Description = description ?? throw new ArgumentNullException(nameof(description));
        CanCancel = supportIndividualCancellation;
        OwnerUserId = ownerUserId;
        PrincipalId = principalId;

        if (CanCancel)
        {
            // With a linked source, cancelling the parent token also cancels this one, but
            // cancelling this one leaves the parent untouched.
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
    public bool CanCancel { get; }
    public string? OwnerUserId { get; }
    public string? PrincipalId { get; }
    public CancellationToken CancellationToken { get; }

    public bool TryCancel()
    {
        // Workers without their own source report false and never touch the shared parent token.
        if (_cancellationTokenSource is null)
            return false;

        // Cancel after Dispose throws ObjectDisposedException; that is swallowed and the call
        // still reports true.
        try
        {
            _cancellationTokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        return true;
    }

    public DateTime StartedAtUtc { get; }

    public void Dispose()
    {
        _cancellationTokenSource?.Dispose();
    }
}
