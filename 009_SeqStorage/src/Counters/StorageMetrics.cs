/*
 * Reads five database figures through the ESENT JetGetDatabaseInfo call and copies them into a
 * plain object. These are the version, the pages owned, the pages available, the file size in
 * pages and the page size in bytes. It uses the session and database ids of the given
 * SeqDBSession.
 */
using Microsoft.Isam.Esent.Interop;
using Seq.Storage.Isam;

namespace Seq.Storage.Counters
{
    public class StorageMetrics
    {
        public int Version { get; set; }
        public int OwnedPages { get; set; }
        public int AvailablePages { get; set; }
        public int FilePages { get; set; }
        public int PageSizeBytes { get; set; }

        public static StorageMetrics Get(SeqDBSession session)
        {
            return new StorageMetrics
            {
                Version = GetDBInfo(session, JET_DbInfo.Version),
                OwnedPages = GetDBInfo(session, JET_DbInfo.SpaceOwned),
                AvailablePages = GetDBInfo(session, JET_DbInfo.SpaceAvailable),
                FilePages = GetDBInfo(session, JET_DbInfo.Filesize),
                PageSizeBytes = GetDBInfo(session, JET_DbInfo.PageSize)
            };
        }

        static int GetDBInfo(SeqDBSession session, JET_DbInfo item)
        {
            int result;
            // Each figure is its own native call. The five values are read one after another and
            // are not taken as a single snapshot.
            Api.JetGetDatabaseInfo(session.SessionId, session.DatabaseId, out result, item);
            return result;
        }
    }
}
