/*
 * Hosted reactor that keeps a watch's live counts. For each incoming stored event it increments
 * the watch's running total and the count of the time slice that covers the event's timestamp. The
 * watch and the current slice are cached between events. A slice is loaded or created only when an
 * event falls outside the cached one. WatchId is filled from the app settings before the reactor
 * is attached.
 */
using Seq.Apps;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Watches;
using Seq.Storage.Events;
using Draritro;

namespace Seq.Server.Features.Watches
{
    public class WatchReactor : Reactor, ISubscribeTo<StorageEvent>
    {
        public const string AppId = "hostedapp-watches";
        public const string WatchIdSettingName = "WatchId";

        readonly IDocumentSession _session;
        Watch _watch;
        TimeSlice _currentSlice;

        public WatchReactor(IDocumentSession session)
        {
            _session = session;
        }

        [SeqAppSetting]
        public string WatchId { get; set; }

        public void On(Event<StorageEvent> evt)
        {
            // Loaded lazily on the first event, because WatchId is only set after construction.
            if (_watch == null)
                _watch = _session.Load<Watch>(WatchId);

            ++_watch.CountSinceReset;

            _session.Update(_watch, true);

            if (_currentSlice == null || !_currentSlice.Includes(evt.TimestampUtc))
            {
                _currentSlice = null;
                var id = TimeSlice.For(WatchId, evt.TimestampUtc);
                // Reuses any stored slice with the same id, so its existing count keeps growing
                // instead of restarting at zero.
                if (!_session.TryLoad(id.Id, out _currentSlice))
                    _currentSlice = id;
            }

            ++_currentSlice.CountDuringSlice;
            _session.Update(_currentSlice, true);
        }
    }
}
