/*
 * Drives the cluster state machine through its event methods and checks the commands it queues and
 * the state it ends in. A controllable clock stands in for time: advancing Elapsed moves both the
 * wall-clock and monotonic readings, and delays complete at once. Drain takes the commands one at
 * a time and acknowledges each one before taking the next, so the list it returns keeps the
 * queue's order. Lease expiries are computed relative to the clock's current monotonic reading.
 */
using Seq.Cluster.StateMachine;
using Seq.Cluster.StateMachine.Commands;
using Seq.Cluster.StateMachine.States;
using Seq.Config;
using Seq.Engine.Time;

namespace Seq.Tests.Cluster;

public class ClusterMonitorTests : IDisposable
{
    /// <summary>
    /// UtcNow and MonotonicNow are both derived from Elapsed; for example, an Elapsed of 2 seconds
    /// gives the Unix epoch plus 2 seconds, and an instant 2 seconds from the epoch. Sleep advances
    /// Elapsed instead of blocking.
    /// </summary>
    class TestClock : IClock
    {
        public TimeSpan Elapsed { get; set; }
        public DateTime UtcNow => DateTime.UnixEpoch + Elapsed;
        public Instant MonotonicNow => Instant.FromTimeSinceEpoch(Elapsed);
        public void Sleep(TimeSpan duration) => Elapsed += duration;
        public Task DelayAsync(TimeSpan delay) => Task.CompletedTask;
    }

    readonly TestClock _clock = new();
    readonly ClusterMonitor _monitor;

    public ClusterMonitorTests()
    {
        _monitor = new ClusterMonitor(_clock, new SeqClusterConfig { IsEnabled = true });
    }

    Instant ExpiresIn(int seconds) => _clock.MonotonicNow.Add(TimeSpan.FromSeconds(seconds));

    List<ClusterCommand> Drain()
    {
        var commands = new List<ClusterCommand>();
        // Each command is acknowledged before the next one is received, because EndReceive accepts
        // only the head of the queue, as the last test shows.
        while (_monitor.TryBeginReceive(out var command))
        {
            commands.Add(command);
            _monitor.EndReceive(command);
        }
        return commands;
    }

    [Fact]
    public void ANodeThatObtainsTheLeasePromotesThenActivatesAndRenewalsQueueNothing()
    {
        _monitor.OnLeaseObtained(ExpiresIn(60));
        Assert.Equal([new PromoteCommand(), new ActivateCommand()], Drain());
        Assert.True(Assert.IsType<LeadingState>(_monitor.State).IsNewTerm);

        // A renewal with a later expiry while the node is already leading queues nothing and
        // clears IsNewTerm.
        _monitor.OnLeaseObtained(ExpiresIn(61));
        Assert.Empty(Drain());
        Assert.False(Assert.IsType<LeadingState>(_monitor.State).IsNewTerm);
    }

    [Fact]
    public void AFollowerFollowsEachNewLeaderOnce()
    {
        var first = new Leader(Guid.NewGuid());
        var second = new Leader(Guid.NewGuid());

        _monitor.OnLeaderIdentified(first);
        // Identifying the same leader a second time produces no second FollowCommand.
        _monitor.OnLeaderIdentified(first);
        _monitor.OnLeaderIdentified(second);

        Assert.Equal([new FollowCommand(first), new FollowCommand(second)], Drain());
    }

    [Fact]
    public void ALeaderThatSeesAnotherLeaderStepsDownBeforeFollowing()
    {
        var other = new Leader(Guid.NewGuid());
        _monitor.OnLeaseObtained(ExpiresIn(60));
        Drain();

        _monitor.OnLeaderIdentified(other);

        Assert.Equal([new DeactivateCommand(), new DemoteCommand(), new FollowCommand(other)], Drain());
        Assert.Equal(new FollowingState(other), _monitor.State);
    }

    [Fact]
    public void TakingTheLeaderOfflineFlushesBeforeDemoting()
    {
        _monitor.OnLeaseObtained(ExpiresIn(60));
        Drain();

        _monitor.OnTakeOfflineRequested();
        Assert.Equal([new DeactivateCommand(), new FlushCommand()], Drain());
        Assert.IsType<StoppingState>(_monitor.State);

        _monitor.OnFlushCompleted();
        Assert.Equal([new DemoteCommand(), new TakeOfflineCommand()], Drain());
        Assert.IsType<OfflineState>(_monitor.State);
    }

    [Fact]
    public void ALapsedLeaseStopsWritesUntilItIsRenewed()
    {
        _monitor.OnLeaseObtained(ExpiresIn(1));
        Drain();

        // Moving the clock 2 seconds past a 1-second lease changes nothing synchronously; the
        // state changes asynchronously, so the test polls with the real clock for up to 5 seconds.
        _clock.Elapsed += TimeSpan.FromSeconds(2);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (_monitor.State is not SuspendedState && DateTime.UtcNow < deadline)
            Thread.Sleep(20);

        Assert.IsType<SuspendedState>(_monitor.State);
        Assert.Equal([new DeactivateCommand()], Drain());

        _monitor.OnLeaseObtained(ExpiresIn(60));
        Assert.Equal([new ActivateCommand()], Drain());
    }

    [Fact]
    public void OnlyTheCommandAtTheHeadOfTheQueueCanBeAcknowledged()
    {
        _monitor.OnLeaseObtained(ExpiresIn(60));
        Assert.True(_monitor.TryBeginReceive(out var head));

        // Acknowledging a command that is not the received head throws, and afterwards the real
        // head can still be acknowledged.
        Assert.Throws<InvalidOperationException>(() => _monitor.EndReceive(new ActivateCommand()));
        _monitor.EndReceive(head);
    }

    public void Dispose() => _monitor.Dispose();
}
