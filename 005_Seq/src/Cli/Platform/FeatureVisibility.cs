/*
 * Flags enum whose values combine bitwise, e.g. Visible|Hidden = 5.
 */
using System;

namespace Seq.Cli.Platform;

[Flags]
public enum FeatureVisibility
{
    None = 0,
    Visible = 1,
    Preview = 2,
    Hidden = 4,
}
