// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): the base class of an app's main type, attached to its host once its settings are set.
using Serilog;

namespace Seq.Apps;

public abstract class Reactor
{
    IAppHost? _host;

    public void Attach(IAppHost host)
    {
        if (_host != null) throw new InvalidOperationException("The reactor is already attached.");
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    protected App App => Attached.App;

    protected ILogger Log => Attached.Logger;

    IAppHost Attached => _host ?? throw new InvalidOperationException("The reactor has not been attached to a host.");
}
