/*
 * Declares how an app instance's storage location is obtained and removed.
 */
using Seq.Server.Data.Documents.Apps;

namespace Seq.Server.Features.AppStorage
{
    interface IAppData
    {
        string GetStorage(AppInstance instance);
        void RemoveStorage(AppInstance instance);
    }
}
