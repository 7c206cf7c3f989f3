/*
 * Holds a single obsolete Authority setting, marked as moved to system settings.
 */
using System.ComponentModel;

namespace Seq.Config;

[Obsolete("Moved to system settings.")]
class SeqApiAadConfig
{
    [Description("Obsolete; configure this setting in the Seq user interface.")]
    public string? Authority { get; set; }
}
