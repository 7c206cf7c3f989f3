/*
 * Bit flags for how a command or option is shown; values can combine.
 */
using System;

namespace Seq.Server.Cli.Platform
{
    [Flags]
    public enum FeatureVisibility
    {
        None = 0,
        Visible = 1 << 0,
        Preview = 1 << 1,
        Hidden = 1 << 2,
    }
}
