/*
 * Color palette choices for measurement displays on dashboards.
 */
namespace Seq.Data.Dashboarding;

public enum MeasurementDisplayPalette
{
    Default,
    Reds,
    Greens,
    Blues,
    OrangePurple
}
