/*
 * Gives each app instance its own directory under a root storage path, laid out as root/AppId/Id.
 * GetStorage creates the directory on first request, and RemoveStorage deletes it; both build the
 * path the same way, so they address the same folder.
 */
using System.IO;
using Seq.Server.Data.Documents.Apps;

namespace Seq.Server.Features.AppStorage
{
	class AppData: IAppData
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
                Directory.Delete(path, true);
        }

        string GetInstanceStorage(AppInstance instance)
        {
	        return Path.Combine(
	            _appStoragePath, 
	            instance.AppId,
	            instance.Id);
        }
    }
}
