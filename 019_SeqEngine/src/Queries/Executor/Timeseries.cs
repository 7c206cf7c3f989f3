/*
 * One group's series: its key values and its time slices, both required.
 */
namespace Seq.Engine.Queries.Executor;

public class Timeseries
{
    public object[] Key { get; }
    public TimeSlice[] Slices { get; }

    public Timeseries(object[] key, TimeSlice[] slices)
    {
        Key = key ?? throw new System.ArgumentNullException(nameof(key));
        Slices = slices ?? throw new System.ArgumentNullException(nameof(slices));
    }
}
