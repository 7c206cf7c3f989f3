/*
 * Pairs a required filter expression with an optional description, an exclusion flag and an
 * unvalidated non-strict variant.
 */
namespace Seq.Data.Shared;

public class DescriptiveFilter
{
    string? _filter;

    [Obsolete("Persistence constructor")]
    public DescriptiveFilter()
    {
    }

    public DescriptiveFilter(string filter)
    {
        Filter = filter;
    }

    public string? Description { get; set; }
    public bool    DescriptionIsExcluded { get; set; }

    /// <summary>
    /// Only this property is validated. The constructor routes through this setter, so a blank
    /// filter fails at construction too.
    /// </summary>
    public string? Filter
    {
        get => _filter;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A filter must be provided");
            _filter = value;
        }
    }

    public string? FilterNonStrict { get; set; }

    /// <summary>
    /// Prefers the non-strict form. With both set, the result is FilterNonStrict; with it null, the
    /// result is Filter.
    /// </summary>
    public override string? ToString() => FilterNonStrict ?? Filter;
}
