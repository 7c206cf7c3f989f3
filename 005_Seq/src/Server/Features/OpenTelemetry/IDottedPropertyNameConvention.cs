/*
 * Maps a property dictionary whose keys may contain dots to a processed dictionary.
 */
using System.Collections.Generic;

namespace Seq.Server.Features.OpenTelemetry;

interface IDottedPropertyNameConvention
{
    Dictionary<string, object> ProcessDottedPropertyNames(Dictionary<string, object> maybeDotted);
}
