/*
 * Adds the `-v`/`--value` option. ReadValue returns the raw string, or throws ArgumentException
 * when the option was never given.
 */
using Seq.Cli.Platform;

namespace Seq.Cli.Features;

class ConfigValueFeature : CommandFeature
{
    string? _value;

    public override void Enable(OptionSet options)
    {
        options.Add("v=|value=", "The field value, comma-separated if multiple values are accepted", v => _value = v);
    }

    public string ReadValue()
    {
        return _value ?? throw new ArgumentException("A value must be specified with `--value`.");
    }
}
