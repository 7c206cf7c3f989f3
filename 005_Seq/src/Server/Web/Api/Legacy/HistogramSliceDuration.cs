/*
 * Time units for histogram slice lengths, including None.
 */
namespace Seq.Server.Web.Api.Legacy
{
    public enum HistogramSliceDuration
    {
        None,
        Second,
        Minute,
        Hour,
        Day,
        Week
    }
}
