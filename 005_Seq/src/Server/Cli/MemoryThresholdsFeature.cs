/*
 * Turns a ram-target percentage option into a fraction of system memory, defaulting to 0.9. The
 * fraction is exposed as a raw value and wrapped in a MemoryThresholds object that is built fresh
 * on each read.
 */
using System;
using Seq.Performance;
using Seq.Server.Cli.Processing;

namespace Seq.Server.Cli
{
    class MemoryThresholdsFeature : CommandFeature
    {
        const double DefaultDesiredCapacity = 0.9;

        double _desiredCapacity = DefaultDesiredCapacity;

        public MemoryThresholds MemoryThresholds
        {
            get
            {
                return new MemoryThresholds(_desiredCapacity);
            }
        }

        public double RamTarget { get { return _desiredCapacity; } }

        public bool IsRamTargetSpecified
        {
            // Uses a tolerance rather than exact equality on doubles: a target of 50 gives 0.5,
            // which is 0.4 away and counts as specified, while 90 gives 0.9 and does not.
            get { return Math.Abs(_desiredCapacity - DefaultDesiredCapacity) > 0.01; }
        }
        
        public override void Enable(OptionSet options)
        {
            options.Add(
                "ram-target=",
                "Sets the system memory consumption target that Seq will use to determine utilization, in percent. The default is 90.",
                v =>
                {
                    int percentage;
                    // A non-integer or a value outside 0–100 adds an error and leaves the previous
                    // fraction unchanged.
                    if (!int.TryParse(v, out percentage) || percentage < 0 || percentage > 100)
                    {
                        Errors.Add("RAM target must be specified as an integer 0-100.");
                        return;
                    }

                    // Dividing by 100.0 keeps the result floating point, so 75 becomes 0.75.
                    _desiredCapacity = percentage/100.0;
                });
        }
    }
}
