/*
 * Settings held in each API key's InputSettings: an optional filter and minimum level, a list of
 * applied properties, and a timestamp flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Seq.Data.Shared;
using Serilog.Events;

namespace Seq.Data.Inputs
{
    public class InputSettings
    {
        public DescriptiveFilter? Filter { get; set; }

        public LogEventLevel? MinimumLevel { get; set; }

        public List<EventProperty> AppliedProperties { get; set; } = [];
        
        public bool UseServerTimestamps { get; set; }
    }
}
