/*
 * Each policy is nullable so that an unset value can stay out of the serialized file. The
 * GetEffective methods turn null into AllowAll, so callers should use them rather than reading the
 * properties.
 */
using System.ComponentModel;

namespace Seq.Config;

class SeqAppHostConfig
{
    [Description("Whether new app packages may be installed. The default is `AllowAll`.")]
    public AppPackageInstallPolicy? InstallPolicy { get; set; }

    [Description("Whether installed apps may be executed. The default is `AllowAll`.")]
    public AppExecutionPolicy? ExecutionPolicy { get; set; }

    public AppPackageInstallPolicy GetEffectiveInstallPolicy()
    {
        return InstallPolicy ?? AppPackageInstallPolicy.AllowAll;
    }

    public AppExecutionPolicy GetEffectiveExecutionPolicy()
    {
        return ExecutionPolicy ?? AppExecutionPolicy.AllowAll;
    }
}
