using Seq.Engine;

namespace Seq.Data.Shared;

static class DataSourceExtensions
{
    /// <summary>
    /// Documents written before the data source was recorded name none; they cover the event stream.
    /// </summary>
    public static StorageSchema AsStorageSchema(this DataSource? dataSource)
    {
        return dataSource switch
        {
            null or DataSource.Stream => StorageSchema.Stream,
            DataSource.Series => StorageSchema.Series,
            _ => throw new ArgumentOutOfRangeException(nameof(dataSource), dataSource, "Unknown data source.")
        };
    }
}
