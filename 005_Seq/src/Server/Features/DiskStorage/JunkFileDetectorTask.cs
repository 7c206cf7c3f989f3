/*
 * Runs the junk file detector on the server task schedule with the interval given in the
 * attribute. Each run calls CheckNow, which applies its own rate limit, so most runs return
 * without scanning.
 */
using System.Threading;
using Seq.Server.Tasks;

namespace Seq.Server.Features.DiskStorage;

[ServerTask("Junk File Detector", 60000)]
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
