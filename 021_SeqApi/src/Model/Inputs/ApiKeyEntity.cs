/*
 * Describes an API key as an Entity with a title, token strings, an owner, a default flag,
 * permissions, input settings and metrics. The permission set and InputSettings are created at
 * construction. With Newtonsoft.Json, JSON properties the class does not declare are kept in
 * ExtensionData when reading and written back when writing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Api.Model.Security;

namespace Seq.Api.Model.Inputs {
    public class ApiKeyEntity : Entity {
        public string Title { get; set; }

        public string Token { get; set; }

        public string TokenPrefix { get; set; }

        public string OwnerId { get; set; }

        public bool IsDefault { get; set; }

        /// <summary>
        /// Being a HashSet, adding the same permission twice keeps a single entry.
        /// </summary>
        public HashSet<Permission> AssignedPermissions { get; set; } = new HashSet<Permission>();

        public InputSettingsPart InputSettings { get; set; } = new InputSettingsPart();

        public InputMetricsPart InputMetrics { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JToken> ExtensionData { get; set; }
    }
}
