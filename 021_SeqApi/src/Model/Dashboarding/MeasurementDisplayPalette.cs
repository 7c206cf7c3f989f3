/*
 * Lists the palette choices; Default is 0, so it is the unset value.
 */
namespace Seq.Api.Model.Dashboarding {
    public enum MeasurementDisplayPalette {
        Default,
        Reds,
        Greens,
        Blues,
        OrangePurple,
        Categorical,
        WarningsAndErrors
    }
}
