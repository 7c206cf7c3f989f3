/*
 * Describes a grouping expression with an optional label and a case-sensitivity flag. A blank
 * value is rejected both at construction and on later assignment.
 */
namespace Seq.Data.Shared;

public class GroupingColumn
{
    string? _value;

    [Obsolete("Persistence constructor")]
    public GroupingColumn()
    {
    }

    /// <summary>
    /// Label and case-insensitivity default to null and false, so new GroupingColumn("x") groups
    /// case-sensitively with no label.
    /// </summary>
    public GroupingColumn(string value, string? label = null, bool caseInsensitive = false)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("A value is required.");

        _value = value;
        Label = label;
        IsCaseInsensitive = caseInsensitive;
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
    public bool    IsCaseInsensitive { get; set; }
}
