namespace Flare.Native.Ffi;

/// <summary>
/// Controls how a non-success <see cref="Result.FlareResult"/> is handled. The zero value is
/// <see cref="Throw"/>.
/// </summary>
internal enum NonSuccessResultHandling
{
    Throw,
    Ignore,
}
