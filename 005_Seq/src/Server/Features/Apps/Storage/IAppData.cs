/*
 * Gets or creates, and removes, an app instance's storage directory.
 */
using Seq.Data.Apps;

namespace Seq.Server.Features.Apps.Storage
{
    public interface IAppData
    {
        string GetStorage(AppInstance instance);
        void RemoveStorage(AppInstance instance);
    }
}
