// Stand-in for the Superpower package, written from its callers in this repository.
namespace Superpower.Model;

/// <summary>
/// The value of parsers that only recognize input.
/// </summary>
public readonly struct Unit
{
    public static Unit Value { get; } = default;
}
