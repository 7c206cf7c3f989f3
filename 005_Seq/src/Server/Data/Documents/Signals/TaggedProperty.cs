/*
 * Names one property tagged on a signal; the persistence constructor leaves PropertyName null.
 */
using System;

namespace Seq.Server.Data.Documents.Signals
{
    public class TaggedProperty
    {
        [Obsolete("Persistence constructor")]
        public TaggedProperty() {}

        public TaggedProperty(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string? PropertyName { get; set; }
    }
}
