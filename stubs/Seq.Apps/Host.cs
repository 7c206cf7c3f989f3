// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): the server that hosts the app.
namespace Seq.Apps;

public class Host
{
    public Host(IEnumerable<string> listenUris, string? instanceName)
    {
        ListenUris = listenUris.ToArray();
        InstanceName = instanceName;
    }

    public IReadOnlyList<string> ListenUris { get; }
    public string? InstanceName { get; }
}
