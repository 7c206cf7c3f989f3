/*
 * Keeps one process-wide parser setting, an optional maximum recursive depth, in a lazily created
 * instance guarded by a lock. Init can set the depth only while no instance exists, so it must run
 * before the first read of Instance.
 */
using System;

namespace Seq.Engine.Expressions.Parser
{
    internal class SeqExpressionParserConfig
    {
        /// <summary>
        /// Shared by Instance and Init so that creation and the Init check cannot interleave.
        /// </summary>
        private static readonly object _sync = new object();

        private static SeqExpressionParserConfig _instance;

        private SeqExpressionParserConfig(uint? maximumRecursiveDepth = null)
        {
            this.MaximumRecursiveDepth = maximumRecursiveDepth;
        }

        public uint? MaximumRecursiveDepth { get; }

        public static SeqExpressionParserConfig Instance
        {
            get
            {
                lock (_sync)
                {
                    // The first read without a prior Init creates an instance whose depth is null.
                    if (_instance == null)
                    {
                        _instance = new SeqExpressionParserConfig();
                    }

                    return _instance;
                }
            }
        }

        public static void Init(uint? maximumRecursiveDepth)
        {
            lock (_sync)
            {
                // This also throws once Instance has been read, because that read already created
                // the default.
                if (_instance != null)
                {
                    throw new InvalidOperationException(
                        "Configuration already initialized.");
                }

                _instance = new SeqExpressionParserConfig(
                    maximumRecursiveDepth);
            }
        }
    }
}
