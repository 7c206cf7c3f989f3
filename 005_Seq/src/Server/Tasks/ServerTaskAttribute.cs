/*
 * Marks a class with the settings for a server task: a required name, a run interval in
 * milliseconds, a long-running flag and a RunsOnFollowers flag that defaults to false.
 * TaskMetadata holds the same four values as plain settable properties.
 */
using System;

namespace Seq.Server.Tasks
{
    [AttributeUsage(AttributeTargets.Class)]
    class ServerTaskAttribute : Attribute
    {
        readonly string _name;
        readonly int _millisecondsInterval;
        readonly bool _isLongRunning;
        readonly bool _runsOnFollowers;

        public ServerTaskAttribute(string name, int millisecondsInterval, bool isLongRunning, bool runsOnFollowers = false)
        {
            // Only the name is checked, and a null name throws. The interval is stored as given,
            // so zero or negative values are accepted.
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

    public class TaskMetadata
    {
        public string Name { get; set; }
        public int MillisecondsInterval { get; set; }
        public bool IsLongRunning { get; set; }
        public bool RunsOnFollowers { get; set; }
    }
}
