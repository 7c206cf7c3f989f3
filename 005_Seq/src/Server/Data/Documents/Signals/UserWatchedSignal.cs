/*
 * Entry in a user's signal list naming the watched signal and whether that user created it.
 */
using System;

namespace Seq.Server.Data.Documents.Signals
{
    public class UserWatchedSignal
    {
        [Obsolete("Persistence constructor")]
        public UserWatchedSignal()
        {
        }

        public UserWatchedSignal(string signalId, bool isCreator)
        {
            IsCreator = isCreator;
            SignalId = signalId;
        }

        public string SignalId { get; set; }

        public bool IsCreator { get; set; }
    }
}
