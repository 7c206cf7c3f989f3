/*
 * One entry of a UserSignalList: the watched signal's id and whether it was added with isCreator
 * set.
 */
namespace Seq.Data.Signals.Legacy;

public class UserWatchedSignal
{
    [Obsolete("Persistence constructor")]
    public UserWatchedSignal() { }
    
    public UserWatchedSignal(string signalId, bool isCreator)
    {
        IsCreator = isCreator;
        SignalId = signalId;
    }
    public string SignalId { get; set; }
    public bool IsCreator { get; set; }
}
