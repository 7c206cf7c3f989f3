/*
 * Adds `-u`/`--username` and `-p`/`--password` options; both stay null until they are parsed.
 */
using Seq.Cli.Platform;

namespace Seq.Cli.Features;

class UsernamePasswordFeature : CommandFeature
{
    public string? Username { get; private set; }

    public string? Password { get; private set; }

    public override void Enable(OptionSet options)
    {
        options.Add("u=|username=", "The username of the administrative account", v => Username = v.Trim());
        // Only the username is trimmed, so spaces at either end of a password are kept.
        options.Add("p=|password=", "The password of the administrative account", v => Password = v);
    }
}
