/*
 * Colour palettes a dashboard measurement can use; Default is zero.
 */
namespace Seq.Server.Data.Dashboarding
{
    public enum MeasurementDisplayPalette
    {
        Default = 0,
        Reds = 1,
        Greens = 2,
        Blues = 3,
        OrangePurple = 4,
    }
}
