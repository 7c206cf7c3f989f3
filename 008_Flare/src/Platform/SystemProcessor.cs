/*
 * Reports the logical processor count from Environment.ProcessorCount.
 */
using System;

namespace Flare.Platform
{
    public class SystemProcessor: IPlatformProcessor
    {
        public uint LogicalCount => (uint)Environment.ProcessorCount;
    }
}
