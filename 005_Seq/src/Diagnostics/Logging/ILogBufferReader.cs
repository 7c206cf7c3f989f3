/*
 * Reads buffered Serilog log events as an enumerable sequence.
 */
using System.Collections.Generic;
using Serilog.Events;

namespace Seq.Diagnostics.Logging;

public interface ILogBufferReader
{
    IEnumerable<LogEvent> Read();
}
