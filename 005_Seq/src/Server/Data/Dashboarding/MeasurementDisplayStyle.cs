/*
 * Holds display options for one chart measurement: display type, palette and flags. Markers are
 * shown, while fill to zero, the bar sum overlay and legend suppression are off unless changed.
 */
namespace Seq.Server.Data.Dashboarding;

public class MeasurementDisplayStyle
{
    public MeasurementDisplayType Type { get; set; }
    public bool LineShowMarkers { get; set; } = true;
    public bool LineFillToZeroY { get; set; } = false;
    public bool BarOverlaySum { get; set; } = false;
    public MeasurementDisplayPalette Palette { get; set; }
    public bool SuppressLegend { get; set; } = false;
}
