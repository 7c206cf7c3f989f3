/*
 * Pairs an event type hash with one property name, defining a single column the report shows for
 * events of that type.
 */
namespace Seq.Server.Features.Reports
{
    public class ReportProperty
    {
        readonly uint _eventType;
        readonly string _propertyName;

        public ReportProperty(uint eventType, string propertyName)
        {
            _eventType = eventType;
            _propertyName = propertyName;
        }

        public uint EventType => _eventType;

        public string PropertyName => _propertyName;
    }
}
