/*
 * Holds a measurement's chart display options; by default markers are shown, with no zero fill and
 * no bar sum overlay.
 */
namespace Seq.Server.Data.Documents.Monitoring
{
    public class MeasurementDisplayStyle
    {
        public MeasurementDisplayType Type { get; set; }
        public bool LineFillToZeroY { get; set; } = false;
        public bool LineShowMarkers { get; set; } = true;
        public bool BarOverlaySum { get; set; } = false;
        public MeasurementDisplayPalette Palette { get; set; }
    }
}
