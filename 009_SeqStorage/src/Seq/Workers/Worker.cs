/*
 * Holds the identity, start time and description of one background job, plus the cancellation
 * source through which that job can be asked to stop.
 */
using System;
using System.Threading;

namespace Seq.Workers
{
    public class Worker
    {
        readonly Guid _id;
        readonly DateTime _startedAtUtc;
        readonly string _description;
        /// <summary>
        /// A new source is created for each worker, and cancelling it signals the token handed to
        /// that job's action.
        /// </summary>
        readonly CancellationTokenSource _cancellationTokenSource;

        public Worker(Guid id, DateTime startedAtUtc, string description)
        {
            _id = id;
            _startedAtUtc = startedAtUtc;
            _description = description;
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public Guid Id => _id;

        public string Description => _description;

        public CancellationTokenSource CancellationTokenSource => _cancellationTokenSource;

        public DateTime StartedAtUtc => _startedAtUtc;
    }
}
