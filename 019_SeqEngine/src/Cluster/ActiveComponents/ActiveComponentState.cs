/*
 * Lifecycle stages that ActiveComponentStateGuard moves a component through.
 */
namespace Seq.Engine.Cluster.ActiveComponents;

public enum ActiveComponentState
{
    Uninitialized = 0,
    Activating = 1,
    Activated = 2,
    Deactivating = 3,
    Deactivated = 4,
    Disposed = 5,
}
