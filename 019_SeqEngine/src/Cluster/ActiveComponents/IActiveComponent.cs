namespace Seq.Engine.Cluster.ActiveComponents;

/// <summary>
/// Any component carrying out private autonomous operations that can be activated and deactivated.
/// </summary>
public interface IActiveComponent
{
    /// <summary>
    /// Implementations may throw InvalidOperationException when called in the wrong lifecycle
    /// state.
    /// </summary>
    public void Activate(CancellationToken cancellationToken = default);

    public void Deactivate(CancellationToken cancellationToken = default);
}
