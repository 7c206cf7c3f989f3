/*
 * Base exception for Flare failures; the capacity and exhausted errors derive from it.
 */
namespace Flare.Ffi.Result;

public class FlareException(string message) : Exception(message);
