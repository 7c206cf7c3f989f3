using System.ComponentModel;

namespace Draritro.Migration
{
    /// <summary>
    /// Filled from a migration's <see cref="MigrationAttribute"/>.
    /// </summary>
    public class MigrationMetadata
    {
        public int Order { get; set; }
        public string Name { get; set; } = "";

        /// <summary>
        /// A migration that manages its own transactions runs outside the store's.
        /// </summary>
        [DefaultValue(false)]
        public bool SuppressTransaction { get; set; }
    }
}
