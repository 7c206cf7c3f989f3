/*
 * Exposes which FeatureFlag values are on, both as a sequence and through a single-flag check.
 */
using System.Collections.Generic;

namespace Seq.Features.Flags;

interface IFeatureFlags
{
    IEnumerable<FeatureFlag> Enabled { get; }
    bool IsEnabled(FeatureFlag flag);
}
