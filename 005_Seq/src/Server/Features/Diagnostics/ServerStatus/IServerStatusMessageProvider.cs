/*
 * Supplies an optional status message, non-null whenever the method returns true.
 */
using System.Diagnostics.CodeAnalysis;

namespace Seq.Server.Features.Diagnostics.ServerStatus;

interface IServerStatusMessageProvider
{
    bool TryGetServerStatusMessage([NotNullWhen(true)] out ServerStatusMessage? serverStatusMessage);
}
