/*
 * Base for one storage extent: it holds the extent's range and its data file path, which must be
 * fully qualified. It also declares the batch Add, the cancellable streaming Get and Dispose that
 * each storage engine implements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Flare.Events;

namespace Seq.Migration.Engines
{
    public abstract class StorageExtent : IDisposable
    {
        public ExtentRange Range { get; }
        
        public string DataFilePath { get; }

        protected StorageExtent(ExtentRange range, string dataFilePath)
        {
            // A relative path is rejected before any state is assigned, so a constructed extent
            // always has an absolute data file path.
            if (!Path.IsPathFullyQualified(dataFilePath))
                throw new ArgumentException($"Data file path `{dataFilePath}` is not fully qualified.");
            Range = range;
            DataFilePath = dataFilePath ?? throw new ArgumentNullException(nameof(dataFilePath));
        }

        public abstract void Dispose();

        public abstract void Add(StructuredEvent[] events);

        public abstract IEnumerable<StructuredEvent> Get(CancellationToken cancel);
    }
}
