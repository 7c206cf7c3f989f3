/*
 * Whether new app packages may be installed; each choice carries a Description attribute.
 */
using System.ComponentModel;

namespace Seq.Config;

enum AppPackageInstallPolicy
{
    [Description("Disallow the installation of any new app packages.")]
    Disallow,
    [Description("Allow installation of new app packages.")]
    AllowAll,
}
