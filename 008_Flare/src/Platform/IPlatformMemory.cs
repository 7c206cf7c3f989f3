using System;
using Serilog;

namespace Flare.Platform
{
    public interface IPlatformMemory
    {
        /// <summary>
        /// Attempts to get utilization information about the system.
        /// </summary>
        /// <param name="information">Utilization information</param>
        /// <returns>True if information could be retreived</returns>
        bool TryGetUtilization(out MemoryUtilization information);
        
        /// <summary>
        /// Null when utilization can't be read; each call samples again.
        /// </summary>
        public long? TotalBytes()
        {
            return TryGetUtilization(out var utilization) ? utilization.TotalBytes : (long?)null;
        }

        public long? AvailableBytes()
        {
            return TryGetUtilization(out var utilization) ? utilization.AvailableBytes : (long?)null;
        }

        /// <summary>
        /// Returns the current system's memory utilization as a percentage.
        /// </summary>
        /// <param name="log">Logger</param>
        /// <returns>Percentage of memory that is in use, from 0.0 to 1.0 inclusive</returns>
        public double SampleUtilization(ILogger log)
        {
            // Both totals are needed, and a missing one counts as a failed sample.
            if (TryGetUtilization(out var utilization) &&
                utilization.TotalBytes != null && utilization.AvailableBytes != null)
            {
                // Not used memory is considered available, used memory is total - available
                // so the ratio of memory in use compared to total gives memory utilization.
                var fractional = 1.0 - ((double)utilization.AvailableBytes / (double)utilization.TotalBytes);
                // For example, 4 GB available of 16 GB total gives 1 - 0.25 = 0.75.
                log.Verbose("Memory load sampled at {Utilization}", fractional);
                return fractional;
            }
            
            log.Debug("Memory load could not be sampled");
            // A failed sample reports 1.0, the same as fully used memory.
            return 1.0;
        }
    };
}
