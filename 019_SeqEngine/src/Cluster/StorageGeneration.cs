namespace Seq.Engine.Cluster;

/// <summary>
/// Represents a versioned state of the cluster.
/// </summary>
public class StorageGeneration
{
	/// <summary>
	/// The token is stored as given; the non-empty rule in the ToString docs is not checked here.
	/// </summary>
	readonly string _opaqueToken;

	/// <summary>
	/// Create a container of a raw value.
	/// </summary>
	/// <param name="opaqueToken">the raw value</param>
	public StorageGeneration(string opaqueToken)
	{
		_opaqueToken = opaqueToken;
	}

	/// <summary>
	/// A non-empty opaque token that represents a view of the cluster state.
	/// </summary>
	/// <remarks>
	/// When two nodes of the cluster have the same opaque token,
	/// they have the same view of the cluster.
	/// </remarks>
	/// <returns>The opaque token.</returns>
	public override string ToString()
	{
		return _opaqueToken;
	}
}
