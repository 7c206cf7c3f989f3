/*
 * Marks a class with fixed settings for a server task: a required name, a run interval in
 * milliseconds, a long-running flag, and whether it also runs on followers, which defaults to
 * false.
 */
using System;

namespace Seq.Tasks;

[AttributeUsage(AttributeTargets.Class)]
class ServerTaskAttribute : Attribute
{
    readonly string _name;
    readonly int _millisecondsInterval;

    readonly bool _isLongRunning;
    readonly bool _runsOnFollowers;

    public ServerTaskAttribute(string name, int millisecondsInterval, bool isLongRunning, bool runsOnFollowers = false)
    {
        // A null name throws when the attribute is constructed, while the interval is stored
        // without any range check.
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _millisecondsInterval = millisecondsInterval;
        _isLongRunning = isLongRunning;
        _runsOnFollowers = runsOnFollowers;
    }

    public string Name => _name;
    public int MillisecondsInterval => _millisecondsInterval;
    public bool IsLongRunning => _isLongRunning;
    public bool RunsOnFollowers => _runsOnFollowers;
}
