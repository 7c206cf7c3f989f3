/*
 * Server task whose runs each call JunkFileDetector.CheckNow. CheckNow applies its own throttling,
 * so most runs return without scanning.
 */
using Seq.Tasks;

namespace Seq.Features.DiskStorage;

[ServerTask("Junk File Detector", 60 * 1000, false, false)]
class JunkFileDetectorTask : IServerTask
{
    readonly JunkFileDetector _detector;

    public JunkFileDetectorTask(JunkFileDetector detector)
    {
        _detector = detector;
    }

    public void Execute(CancellationToken cancel)
    {
        _detector.CheckNow();
    }
}
