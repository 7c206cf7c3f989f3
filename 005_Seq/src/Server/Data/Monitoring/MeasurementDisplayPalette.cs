/*
 * Named colour palettes for drawing a dashboard measurement.
 */
namespace Seq.Server.Data.Monitoring
{
    public enum MeasurementDisplayPalette
    {
        Default,
        Reds,
        Greens,
        Blues,
        OrangePurple
    }
}
