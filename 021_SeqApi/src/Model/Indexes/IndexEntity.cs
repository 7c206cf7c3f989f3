/*
 * Describes an index as an Entity: the indexed item's id and type, a label, an owner, a failing
 * flag and its storage size in bytes.
 */
namespace Seq.Api.Model.Indexes {
    public class IndexEntity : Entity {
        public string IndexedEntityId { get; set; }

        /// <summary>
        /// Defaults to Signal, the enum's zero value.
        /// </summary>
        public IndexedEntityType IndexedEntityType { get; set; }

        public string Label { get; set; }

        public string OwnerUsername { get; set; }

        public bool IsIndexingFailing { get; set; }

        public ulong StorageBytes { get; set; }
    }
}
