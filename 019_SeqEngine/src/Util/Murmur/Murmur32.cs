/*
 * Holds the shared state of a 32-bit Murmur hash: subclasses fold input into H1 and count bytes in
 * Length, and HashFinal mixes the length in and emits four bytes.
 */
using System;
using System.Security.Cryptography;

namespace Seq.Engine.Util.Murmur;

abstract class Murmur32(uint seed) : HashAlgorithm
{
    protected const uint C1 = 0xcc9e2d51;
    protected const uint C2 = 0x1b873593;

    public override int HashSize => 32;

    protected uint H1 { get; set; } = seed;
    protected int Length { get; set; }

    void Reset()
    {
        H1 = seed;
        Length = 0;
    }

    public override void Initialize() => Reset();

    protected override byte[] HashFinal()
    {
        // BitConverter writes H1 out in host byte order.
        H1 = (H1 ^ (uint)Length).FMix();
        return BitConverter.GetBytes(H1);
    }
}
