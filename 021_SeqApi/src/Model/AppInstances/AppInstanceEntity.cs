/*
 * Describes an app instance as an Entity, with its settings, invocation flags, a streamed-signal
 * expression, suppression values, input settings and metric snapshots. The collections and
 * InputSettings are created at construction, so callers can add to them without a null check. The
 * metric parts stay null until they are assigned. With Newtonsoft.Json, any JSON properties this
 * class does not declare are gathered into ExtensionData on reading and written back out on
 * writing, so a read-modify-write round trip keeps them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Api.Model.Apps;
using Seq.Api.Model.Inputs;
using Seq.Api.Model.Signals;

namespace Seq.Api.Model.AppInstances {
    public class AppInstanceEntity : Entity {
        public string AppId { get; set; }

        public string AppName { get; set; }

        public string Title { get; set; }

        public bool IsInput { get; set; }

        /// <summary>
        /// Keys use the default comparer, so lookups are case-sensitive.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

        public List<string> InvocationOverridableSettings { get; set; } = new List<string>();

        public List<AppSettingPart> InvocationOverridableSettingDefinitions { get; set; } = new List<AppSettingPart>();

        public bool AcceptStreamedEvents { get; set; }

        public bool AcceptDirectInvocation { get; set; }

        public bool AcceptPrivilegedInvocation { get; set; }

        public SignalExpressionPart StreamedSignalExpression { get; set; }

        public TimeSpan SuppressionTime { get; set; }

        /// <summary>
        /// Starts at 1 rather than the int default of 0.
        /// </summary>
        public int EventsPerSuppressionWindow { get; set; } = 1;

        public InputSettingsPart InputSettings { get; set; } = new InputSettingsPart();

        public InputMetricsPart InputMetrics { get; set; }

        public InputMetricsPart DiagnosticInputMetrics { get; set; }

        public AppInstanceOutputMetricsPart OutputMetrics { get; set; }

        public AppInstanceProcessMetricsPart ProcessMetrics { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JToken> ExtensionData { get; set; }
    }
}
