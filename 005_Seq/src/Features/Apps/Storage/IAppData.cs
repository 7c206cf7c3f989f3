/*
 * Gets or removes the storage location string for an app instance.
 */
using Seq.Data.Apps;

namespace Seq.Features.Apps.Storage;

interface IAppData
{
    string GetStorage(AppInstance instance);
    void RemoveStorage(AppInstance instance);
}
