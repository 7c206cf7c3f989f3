/*
 * Maps each app instance to a directory laid out as root/AppId/Id. GetStorage creates that
 * directory on demand before returning its path. RemoveStorage deletes it with all its contents
 * and does nothing if it is absent.
 */
using System.IO;
using Seq.Data.Apps;

namespace Seq.Features.Apps.Storage;

class AppData : IAppData
{
    readonly string _appStoragePath;

    public AppData(string appStoragePath)
    {
        _appStoragePath = appStoragePath;
    }

    public string GetStorage(AppInstance instance)
    {
        var instanceStorage = GetInstanceStorage(instance);

        if (!Directory.Exists(instanceStorage))
            Directory.CreateDirectory(instanceStorage);

        return instanceStorage;
    }
    
    public void RemoveStorage(AppInstance instance)
    {
        var instanceStorage = GetInstanceStorage(instance);
        if (Directory.Exists(instanceStorage))
            Directory.Delete(instanceStorage, recursive:true);
    }
    
    string GetInstanceStorage(AppInstance instance)
    {
        return Path.Combine(_appStoragePath, instance.AppId, instance.Id);
    }
}
