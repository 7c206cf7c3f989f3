/*
 * Declares a single operation that publishes one event given as raw JSON text.
 */
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Compact.Reader;

namespace Seq.Server.Features.Runner
{
    interface IInternalEventPublisher
    {
        void Publish(string rawEventJson);
    }
}
