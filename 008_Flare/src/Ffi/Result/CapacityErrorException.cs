/*
 * Exception for an exceeded native runtime limit, with prefixed message.
 */
namespace Flare.Ffi.Result;

public class CapacityErrorException(string fragment) : FlareException("Runtime limit exceeded: " + fragment);
