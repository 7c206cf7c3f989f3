/*
 * Pairs an optional signal with a dictionary of named, untyped variables that starts null.
 */
using System.Collections.Generic;
using Seq.Api.Model.Signals;

namespace Seq.Api.Model.Shared {
    public class EvaluationContextPart {
        public SignalEntity Signal { get; set; }

        public Dictionary<string, object> Variables { get; set; }
    }
}
