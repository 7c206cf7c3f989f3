using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Config;

namespace Seq.Features.Flags;

/// <summary>
/// The flags named in the configuration's enabled features, matched by name ignoring case; a name
/// that is no flag enables nothing.
/// </summary>
class FeatureFlags : IFeatureFlags
{
    readonly HashSet<FeatureFlag> _enabled;

    public FeatureFlags(SeqFeaturesConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));

        _enabled = config.Enabled
            .Select(name => Enum.TryParse<FeatureFlag>(name, ignoreCase: true, out var flag) && Enum.IsDefined(flag) ? flag : FeatureFlag.None)
            .Where(flag => flag != FeatureFlag.None)
            .ToHashSet();
    }

    public IEnumerable<FeatureFlag> Enabled => _enabled;

    public bool IsEnabled(FeatureFlag flag) => _enabled.Contains(flag);
}
