/*
 * Holds the cluster state and an ordered queue of commands under one lock. Every trigger goes
 * through Transition, which maps the current state to a new state plus commands to append. The
 * triggers are heartbeat callbacks, take-offline requests, flush completion and the lease timer.
 * The command handler reads the head with TryBeginReceive and removes it with EndReceive after
 * carrying it out, so a command stays queued until then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Seq.Cluster.StateMachine.Commands;
using Seq.Cluster.StateMachine.Extensions;
using Seq.Cluster.StateMachine.States;
using Seq.Config;
using Seq.Engine.Time;
using Serilog;

namespace Seq.Cluster.StateMachine;

/// <summary>
/// Turns what the heartbeat observes about the leader lease, and requests from this node, into a
/// cluster state and a queue of commands for the command handler.
/// </summary>
sealed class ClusterMonitor : IConsensusObserver, IClusterCommandQueue, IDisposable
{
    /// <summary>
    /// A leader's lease expiry is noticed at most about this long after it passes.
    /// </summary>
    static readonly TimeSpan LeaseCheckInterval = TimeSpan.FromMilliseconds(100);

    readonly IClock _clock;
    readonly object _sync = new();
    readonly List<ClusterCommand> _commands = [];
    readonly Timer _leaseCheck;
    readonly ILogger _log = Log.ForContext<ClusterMonitor>();

    /// <summary>
    /// Every node begins here until a lease, a leader or a vacancy is reported.
    /// </summary>
    ClusterState _state = new StartingState();

    public ClusterMonitor(IClock clock, SeqClusterConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // The timer starts at construction and calls back on a thread-pool thread, which is why
        // Transition takes the lock.
        _leaseCheck = new Timer(_ => CheckLease(), null, LeaseCheckInterval, LeaseCheckInterval);
    }

    public ClusterState State
    {
        get { lock (_sync) return _state; }
    }

    /// <summary>
    /// A renewal while leading only replaces the expiry. A suspended leader just reactivates. From
    /// FollowingState the commands queue in order: StopFollowing, Promote, then Activate. A
    /// stopping node stays stopping with the new expiry.
    /// </summary>
    public void OnLeaseObtained(Instant expiry)
    {
        Transition(ClusterTrigger.LeaseObtained, state => state switch
        {
            LeadingState => (new LeadingState(expiry, false), []),
            SuspendedState => (new LeadingState(expiry, false), [new ActivateCommand()]),
            StoppingState => (new StoppingState(expiry), []),
            FollowingState => (new LeadingState(expiry, true), [new StopFollowingCommand(), new PromoteCommand(), new ActivateCommand()]),
            StartingState or VacantState => (new LeadingState(expiry, true), [new PromoteCommand(), new ActivateCommand()]),
            _ => (state, [])
        });
    }

    /// <summary>
    /// Seeing the same leader again queues nothing. A leader that sees another leader deactivates
    /// and demotes before following. A stopping node goes offline instead of following.
    /// </summary>
    public void OnLeaderIdentified(Leader leader)
    {
        Transition(ClusterTrigger.LeaderIdentified, state => state switch
        {
            FollowingState following when following.Leader == leader => (state, []),
            FollowingState or StartingState or VacantState => (new FollowingState(leader), [new FollowCommand(leader)]),
            LeadingState => (new FollowingState(leader), [new DeactivateCommand(), new DemoteCommand(), new FollowCommand(leader)]),
            SuspendedState => (new FollowingState(leader), [new DemoteCommand(), new FollowCommand(leader)]),
            StoppingState => (new OfflineState(), [new DemoteCommand(), new TakeOfflineCommand()]),
            _ => (state, [])
        });
    }

    /// <summary>
    /// A leader that sees a vacancy is suspended and keeps its lease expiry. A later lease then
    /// reactivates it without a promotion.
    /// </summary>
    public void OnVacancyObserved()
    {
        Transition(ClusterTrigger.VacancyObserved, state => state switch
        {
            FollowingState => (new VacantState(), [new StopFollowingCommand()]),
            StartingState => (new VacantState(), []),
            LeadingState leading => (new SuspendedState(leading.LeaseExpiry), [new DeactivateCommand()]),
            _ => (state, [])
        });
    }

    /// <summary>
    /// Leading and suspended nodes flush first and finish in OnFlushCompleted. Any other state goes
    /// offline at once, and repeated requests queue nothing.
    /// </summary>
    public void OnTakeOfflineRequested()
    {
        Transition(ClusterTrigger.TakeOfflineRequested, state => state switch
        {
            LeadingState leading => (new StoppingState(leading.LeaseExpiry), [new DeactivateCommand(), new FlushCommand()]),
            SuspendedState suspended => (new StoppingState(suspended.LeaseExpiry), [new FlushCommand()]),
            StoppingState or OfflineState => (state, []),
            _ => (new OfflineState(), [new TakeOfflineCommand()])
        });
    }

    public void OnFlushCompleted()
    {
        Transition(ClusterTrigger.FlushCompleted, state => state switch
        {
            StoppingState => (new OfflineState(), [new DemoteCommand(), new TakeOfflineCommand()]),
            _ => (state, [])
        });
    }

    /// <summary>
    /// Uses the monotonic clock, so wall-clock changes do not move the expiry check.
    /// </summary>
    void CheckLease()
    {
        var now = _clock.MonotonicNow;
        // Only a leader whose expiry has been reached is affected. For example, with expiry at
        // 10.0 s, a check at 10.05 s suspends it and queues DeactivateCommand.
        Transition(ClusterTrigger.LeaseExpired, state => state switch
        {
            LeadingState leading when now.IsAtOrAfter(leading.LeaseExpiry) => (new SuspendedState(leading.LeaseExpiry), [new DeactivateCommand()]),
            _ => (state, [])
        });
    }

    void Transition(ClusterTrigger trigger, Func<ClusterState, (ClusterState, ClusterCommand[])> transition)
    {
        lock (_sync)
        {
            var previous = _state;
            var (current, commands) = transition(previous);
            _state = current;
            _commands.AddRange(commands);

            // Lease renewals keep the same kind of state and queue nothing, so they are not logged.
            if (current.GetType() != previous.GetType() || commands.Length != 0)
                _log.Information("Cluster state changed from {@PreviousState} to {@CurrentState} on {Trigger}; queued {@Commands}",
                    previous, current, trigger, commands);
        }
    }

    /// <summary>
    /// Peeks without removing, so the command remains at the head until EndReceive is called.
    /// </summary>
    public bool TryBeginReceive([NotNullWhen(true)] out ClusterCommand? command)
    {
        lock (_sync)
        {
            command = _commands.FirstOrDefault();
            return command != null;
        }
    }

    public void EndReceive(ClusterCommand command)
    {
        lock (_sync)
        {
            // Only the exact instance at the head may be removed; anything else throws and leaves
            // the queue unchanged.
            if (_commands.Count == 0 || !ReferenceEquals(_commands[0], command))
                throw new InvalidOperationException("The command is not at the head of the queue.");

            _commands.RemoveAt(0);
        }
    }

    public void Dispose()
    {
        // Stops the lease checks; commands already queued stay in the list.
        _leaseCheck.Dispose();
    }
}
