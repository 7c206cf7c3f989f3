// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): the app instance as the host describes it to a reactor.
namespace Seq.Apps;

public class App
{
    public App(string id, string title, IReadOnlyDictionary<string, string> settings, string storagePath)
    {
        Id = id;
        Title = title;
        Settings = settings;
        StoragePath = storagePath;
    }

    public string Id { get; }
    public string Title { get; }
    public IReadOnlyDictionary<string, string> Settings { get; }
    public string StoragePath { get; }
}
