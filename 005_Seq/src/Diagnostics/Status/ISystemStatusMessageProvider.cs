/*
 * Named status source; the message is non-null whenever TryGetSystemStatusMessage returns true.
 */
using System.Diagnostics.CodeAnalysis;

namespace Seq.Diagnostics.Status;

interface ISystemStatusMessageProvider
{
    string Name { get; }
    bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage);
}
