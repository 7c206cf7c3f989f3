// Stand-in for the Murmur (murmurhash) package, not served here: the factory that the program
// calls. Only the managed implementation exists, so both settings of managed return it.
using System.Security.Cryptography;

namespace Murmur;

public static class MurmurHash
{
    public static HashAlgorithm Create32(uint seed = 0, bool managed = true) => new Murmur32ManagedX86(seed);
}
