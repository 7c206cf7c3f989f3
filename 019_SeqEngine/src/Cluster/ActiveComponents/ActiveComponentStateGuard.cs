/*
 * Enforces the order of an active component's lifecycle. Each On* call moves to one state, and
 * only from its listed source states; otherwise it throws InvalidOperationException naming the
 * owner. Activation may start from Uninitialized or Deactivated, so a component can cycle through
 * Activate and Deactivate repeatedly. OnDisposed is accepted from every state, including Disposed,
 * so repeated disposal succeeds. The lock makes each check-and-set atomic across threads.
 */
namespace Seq.Engine.Cluster.ActiveComponents;

public class ActiveComponentStateGuard(string owner)
{
    private readonly object _sync = new object();
    private ActiveComponentState _state = ActiveComponentState.Uninitialized;

    private void Transition(ActiveComponentState[] from, ActiveComponentState to)
    {
        lock (_sync)
        {
            if (!from.Contains(_state))
                throw new InvalidOperationException($"Cannot transition `{owner}` from `{_state}` to `{to}`.");
            _state = to;
        }
    }

    public ActiveComponentState State
    {
        get
        {
            lock (_sync)
                return _state;
        }
    }

    public void OnActivating() => Transition(
        [ActiveComponentState.Uninitialized, ActiveComponentState.Deactivated], ActiveComponentState.Activating);

    public void OnActivated() => Transition([ActiveComponentState.Activating], ActiveComponentState.Activated);

    public void OnDeactivating() => Transition([ActiveComponentState.Activated], ActiveComponentState.Deactivating);

    public void OnDeactivated() => Transition([ActiveComponentState.Deactivating], ActiveComponentState.Deactivated);

    public void OnDisposed() =>
        Transition([
            ActiveComponentState.Uninitialized, ActiveComponentState.Activating, ActiveComponentState.Activated,
            ActiveComponentState.Deactivating, ActiveComponentState.Deactivated, ActiveComponentState.Disposed
        ], ActiveComponentState.Disposed);
}
