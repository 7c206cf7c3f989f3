// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): a reactor that receives events of one form.
namespace Seq.Apps;

public interface ISubscribeTo<TData>
{
    void On(Event<TData> evt);
}
