/*
 * Holds how a measurement is drawn: a display type, a palette, and flags for line, bar, legend and
 * scale options.
 */
namespace Seq.Api.Model.Dashboarding {
    public class MeasurementDisplayStylePart {
        /// <summary>
        /// Defaults to Line, the enum's first member.
        /// </summary>
        public MeasurementDisplayType Type { get; set; }

        public bool LineFillToZeroY { get; set; }

        public bool LineShowMarkers { get; set; }

        public bool BarOverlaySum { get; set; }

        public bool SuppressLegend { get; set; }

        public MeasurementDisplayPalette Palette { get; set; }

        public bool UseLogarithmicScale { get; set; }
    }
}
