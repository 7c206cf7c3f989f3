/*
 * Pairs an event's storage key with its encoded value bytes, as EventEncoder produces them.
 */
using Flare;

namespace Seq.Engine.Flat;

public readonly struct FlatEvent
{
	public Key Key { get; }
	public byte[] Value { get; }

	public FlatEvent(Key key, byte[] value) => (Key, Value) = (key, value);

	public void Deconstruct(out Key key, out byte[] value) => (key, value) = (Key, Value);
}
