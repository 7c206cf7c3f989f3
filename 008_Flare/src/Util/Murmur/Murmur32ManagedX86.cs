namespace Flare.Util.Murmur;

/// <summary>
/// 32-bit MurmurHash3, x86 variant, from the Murmur package.
/// </summary>
class Murmur32ManagedX86(uint seed = 0) : global::Murmur.Murmur32ManagedX86(seed);
