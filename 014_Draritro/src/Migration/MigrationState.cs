using Draritro.Documents;
using System;
using System.Collections.Generic;

namespace Draritro.Migration
{
    /// <summary>
    /// Stored under the id "migration-state": the key of each applied migration, with when it was
    /// applied.
    /// </summary>
    public class MigrationState : IIdentifiable
    {
        public string? Id { get; set; } = "migration-state";

        public Dictionary<string, DateTime> AppliedMigrations { get; set; } = new Dictionary<string, DateTime>();

        /// <summary>
        /// A migration is recorded under its name.
        /// </summary>
        public static string GetMigrationKey(MigrationMetadata metadata)
        {
            return metadata.Name;
        }
    }
}
