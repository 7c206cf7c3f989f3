/*
 * Display options for a chart query's measurements. Every flag starts false except
 * LineShowMarkers, and Type and Palette start at their enums' default values.
 */
namespace Seq.Data.Dashboarding
{
    public class MeasurementDisplayStyle
    {
        public MeasurementDisplayType Type { get; set; }

        public bool LineFillToZeroY { get; set; }

        public bool BarOverlaySum { get; set; }

        public bool LineShowMarkers { get; set; } = true;

        public bool UseLogarithmicScale { get; set; }

        public MeasurementDisplayPalette Palette { get; set; }

        public bool SuppressLegend { get; set; }
    }
}
