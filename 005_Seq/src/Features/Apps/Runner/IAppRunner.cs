/*
 * Active component that loads, unloads, reloads and invokes app instances by id, and reports
 * metrics for each instance. Invoke takes optional setting overrides, which default to null.
 */
using System.Collections.Generic;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Structured;

namespace Seq.Features.Apps.Runner;

interface IAppRunner : IActiveComponent
{
    void UnloadInputs();

    void Load(string appInstanceId);
    void Unload(string appInstanceId);
    void Reload(string appInstanceId);
    void Invoke(string appInstanceId, StructuredEvent evt, IReadOnlyDictionary<string, string>? settingOverrides = null);

    AppInstanceMetrics GetMetrics(string appInstanceId);
}
