/*
 * Mutable holder grouping an optional property name, format and rendering.
 */
namespace Seq.Engine.Flat;

struct PropertyRendering
{
	public string? PropertyName { get; set; }
	public string? Format { get; set; }
	public object? Rendering { get; set; }
}
