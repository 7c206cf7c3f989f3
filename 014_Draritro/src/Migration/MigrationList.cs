/*
 * Holds migrations as lazily created instances paired with their metadata. The source is copied
 * once into an array, so repeated enumeration sees the same sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Draritro.Migration
{
    /// <summary>
    /// The migrations a store may apply; each is created only when it runs.
    /// </summary>
    public class MigrationList : IEnumerable<Lazy<IMigration, MigrationMetadata>>
    {
        private readonly Lazy<IMigration, MigrationMetadata>[] _migrations;

        public MigrationList(IEnumerable<Lazy<IMigration, MigrationMetadata>> migrations)
        {
            // A null source throws. ToArray enumerates the source only here, keeping its order.
            _migrations = (migrations ?? throw new ArgumentNullException(nameof(migrations))).ToArray();
        }

        public IEnumerator<Lazy<IMigration, MigrationMetadata>> GetEnumerator()
        {
            // The cast selects the array's generic enumerator.
            return ((IEnumerable<Lazy<IMigration, MigrationMetadata>>)_migrations).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
