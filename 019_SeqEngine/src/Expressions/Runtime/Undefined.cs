namespace Seq.Engine.Expressions.Runtime;

/// <summary>
/// The type of the undefined runtime value.
/// </summary>
internal sealed class Undefined
{
	/// <summary>
	/// The undefined runtime value.
	/// </summary>
	public static readonly Undefined Value = new Undefined();

	/// <summary>
	/// The private constructor makes Value the only instance.
	/// </summary>
	Undefined()
	{
	}

	/// <summary>
	/// Equals always returns false, so Undefined never equals anything, even itself. Any set or map
	/// lookup of it misses.
	/// </summary>
	public override int GetHashCode()
		=> 0;

	public override bool Equals(object? obj)
		=> false;
}
