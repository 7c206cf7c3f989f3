using Seq.Storage.Structured;

namespace Seq.Storage.Events
{
    public interface IStructuredEventFilter
    {
        bool Includes(StructuredEvent evt);
    }
}
