/*
 * Names a property and holds its untyped value. Any blank name, whether passed to the constructor
 * or set later, throws an ArgumentException.
 */
namespace Seq.Data.Shared;

public class EventProperty
{
    string? _name;

    [Obsolete("Persistence constructor")]
    public EventProperty()
    {
    }

    public EventProperty(string name)
    {
        Name = name;
    }

    public string? Name
    {
        get => _name;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A name must be provided.");

            _name = value;
        }
    }

    public object? Value { get; set; }
}
