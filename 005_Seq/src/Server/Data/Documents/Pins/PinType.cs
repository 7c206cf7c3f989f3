/*
 * Kinds of pin; None is zero, so a default value means no pin.
 */
namespace Seq.Server.Data.Documents.Pins
{
	public enum PinType
	{
		None = 0,
		Favorite,
		Assignment,
		Permalink
    }
}
