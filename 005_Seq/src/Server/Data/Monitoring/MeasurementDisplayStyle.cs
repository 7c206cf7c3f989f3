/*
 * Holds per-query chart display options; LineShowMarkers defaults to true, the other flags start
 * false, and Type and Palette take their enum defaults.
 */
using System;

namespace Seq.Server.Data.Monitoring
{
    public class MeasurementDisplayStyle
    {
        public MeasurementDisplayType Type { get; set; }

        public bool LineShowMarkers { get; set; } = true;

        public bool LineFillToZeroY { get; set; }

        public bool BarOverlaySum { get; set; }

        public MeasurementDisplayPalette Palette { get; set; }

        public bool SuppressLegend { get; set; }
    }
}
