/*
 * Supplies the current read-only configuration through its single Current property.
 */
using Seq.Data.Settings;

namespace Seq.Features.Settings;

interface IGetCurrentConfiguration
{
    IReadOnlyConfiguration Current { get; }
}
