/*
 * API key document that can also act as a principal. It carries a generated token, properties
 * applied to incoming events, an input filter, a minimum level and a timestamp option. As a
 * principal it never has a view filter and is never an administrator.
 */
using Serilog.Events;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Features.Security;
using Seq.Server.Util;

namespace Seq.Server.Data.Documents.Inputs
{
    public class ApiKey : Document, ISeqPrincipal
    {
        const int DefaultCharacterLength = 20;
        string _title;

        public static string DefaultApiKeyId = "apikey-default";

        [Obsolete("Persistence constructor")]
        public ApiKey()
        {
        }

        public ApiKey(string title)
        {
            _title = title;
            // The token comes from Nonce.Generate with the 20-character default. The title goes
            // straight into the field, so the setter's blank check does not run here.
            Token = Nonce.Generate(DefaultCharacterLength);
            AppliedProperties = new List<InputAppliedProperty>();
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (String.IsNullOrWhiteSpace(value)) throw new ArgumentException("A title must be provided.");
                _title = value;
            }
        }

        public string Token { get; set; }

        public List<InputAppliedProperty> AppliedProperties { get; set; }

        public SignalFilter InputFilter { get; set; }

        public bool CanActAsPrincipal { get; set; }

        /// <summary>
        /// Explicit interface member marked JsonIgnore, so it is not persisted and always reports
        /// no view filter.
        /// </summary>
        [JsonIgnore]
        SignalFilter ISeqPrincipal.ViewFilter => null;

        public bool IsAdministrator => false;
        
        /// <summary>
        /// Computed from Id rather than stored; true only when Id equals DefaultApiKeyId.
        /// </summary>
        [JsonIgnore]
        public bool IsDefault => Id == DefaultApiKeyId;

        public LogEventLevel? MinimumLevel { get; set; }

        public bool UseServerTimestamps { get; set; }

        public override string ToString()
        {
            return "API key acting as principal";
        }
    }
}
