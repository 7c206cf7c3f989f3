/*
 * Whether installed apps may run; each choice carries a Description.
 */
using System.ComponentModel;

namespace Seq.Config;

enum AppExecutionPolicy
{
    [Description("Disallow execution of installed apps.")]
    Disallow,
    [Description("Allow execution of installed apps.")]
    AllowAll,
}
