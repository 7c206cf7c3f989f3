/*
 * Adds the `-k`/`--key` option for the config commands; Key stays null until the option is parsed.
 */
using Seq.Cli.Platform;

namespace Seq.Cli.Features;

class ConfigKeyFeature : CommandFeature
{
    public string? Key { get; private set; }

    public override void Enable(OptionSet options)
    {
        options.Add("k=|key=", "The field, for example `api.listenUris`", v => Key = v);
    }
}
