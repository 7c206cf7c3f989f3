/*
 * Exception for a storage engine reported as temporarily unavailable.
 */
namespace Flare.Ffi.Result;

public class ExhaustedErrorException(string fragment)
    : FlareException("The storage engine is temporarily unavailable: " + fragment);
