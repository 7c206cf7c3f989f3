namespace Seq.Engine.Events;

/// <summary>
/// Storage used by one column of the event store, under the accessor that reads it.
/// </summary>
public class ColumnStatistics
{
    public string Name { get; }
    public string Encoding { get; }
    public long Count { get; }
    public long SizeBytes { get; }

    public ColumnStatistics(string name, string encoding, long count, long sizeBytes)
    {
        Name = name;
        Encoding = encoding;
        Count = count;
        SizeBytes = sizeBytes;
    }
}
