namespace Flare.Util;

/// <summary>
/// Imported statically by the storage and IO helpers.
/// </summary>
internal static class CodeLocation
{
}
