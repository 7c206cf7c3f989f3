/*
 * Holds a value expression with an optional label, and keeps the value non-blank: both the main
 * constructor and the setter reject null, empty or whitespace input with an ArgumentException.
 */
namespace Seq.Data.Shared;

public class Column
{
    string? _value;

    [Obsolete("Persistence constructor")]
    public Column()
    {
    }

    public Column(string value, string? label)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("A value is required.");

        _value = value;
        Label = label;
    }

    public string? Value
    {
        get => _value;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A value expression is required.");

            _value = value;
        }
    }

    public string? Label { get; set; }
}
