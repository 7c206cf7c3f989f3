/*
 * Lets implementers expose a System.Diagnostics.Metrics Instrument through one accessor method.
 */
using System.Diagnostics.Metrics;

namespace Seq.Engine.Diagnostics.Metrics.Internal;

interface ISourceInstrument
{
    Instrument GetInstrument();
}
