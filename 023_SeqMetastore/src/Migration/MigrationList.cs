using System.Collections;

namespace Seq.Metastore.Migration;

/// <summary>
/// The migrations a store may apply; each is created only when it runs.
/// </summary>
public class MigrationList : IEnumerable<Lazy<IMigration, MigrationMetadata>>
{
    readonly Lazy<IMigration, MigrationMetadata>[] _migrations;

    public MigrationList(IEnumerable<Lazy<IMigration, MigrationMetadata>> migrations)
    {
        _migrations = (migrations ?? throw new ArgumentNullException(nameof(migrations))).ToArray();
    }

    public IEnumerator<Lazy<IMigration, MigrationMetadata>> GetEnumerator()
    {
        return ((IEnumerable<Lazy<IMigration, MigrationMetadata>>)_migrations).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
