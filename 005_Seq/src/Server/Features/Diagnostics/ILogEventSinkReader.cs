/*
 * Gives read access to a sequence of Serilog log events.
 */
using Serilog.Events;
using System.Collections.Generic;

namespace Seq.Server.Features.Diagnostics;

public interface ILogEventSinkReader
{
    IEnumerable<LogEvent> Read();
}
