/*
 * Maps each app instance to its own directory under the configured root, at root/AppId/InstanceId.
 * GetStorage creates the directory on first request and returns its path. RemoveStorage deletes
 * the directory with all its contents, and does nothing if it is absent.
 */
using System.IO;
using Seq.Data.Apps;

namespace Seq.Server.Features.Apps.Storage;

class AppData : IAppData
{
    readonly string _appStoragePath;

    public AppData(string appStoragePath)
    {
        _appStoragePath = appStoragePath;
    }

    public string GetStorage(AppInstance instance)
    {
        var path = GetInstanceStorage(instance);

        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        return path;
    }

    public void RemoveStorage(AppInstance instance)
    {
        var path = GetInstanceStorage(instance);

        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    string GetInstanceStorage(AppInstance instance)
    {
        return Path.Combine(_appStoragePath, instance.AppId, instance.Id);
    }
}
