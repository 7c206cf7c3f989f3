/*
 * Base for a reusable group of options that a command enables, together with the errors it reports
 * before the command runs.
 */
using System.Collections.Generic;

namespace Seq.Cli.Platform;

abstract class CommandFeature
{
    public abstract void Enable(OptionSet options);

    public IList<string> Errors { get; } = new List<string>();
}
