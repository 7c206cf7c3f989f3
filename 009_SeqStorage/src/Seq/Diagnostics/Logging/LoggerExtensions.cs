/*
 * Tags a logger with a fresh random Operation id so related events can be correlated.
 */
using System;
using Serilog;

namespace Seq.Diagnostics.Logging
{
    static class LoggerExtensions
    {
        public static ILogger ForOperation(this ILogger logger)
        {
            return logger.ForContext("Operation", Guid.NewGuid());
        }
    }
}
