/*
 * A stored property name that TaggedPropertiesToColumns reads and converts into a SignalColumn
 * expression.
 */
using Seq.Metastore;

namespace Seq.Data.Signals;

[Obsolete("Migration only")]
public class TaggedProperty
{
    [Obsolete("Persistence constructor")]
    public TaggedProperty() {}
    
    public TaggedProperty(string propertyName)
    {
        PropertyName = propertyName;
    }

    public string PropertyName { get; set; }
}
