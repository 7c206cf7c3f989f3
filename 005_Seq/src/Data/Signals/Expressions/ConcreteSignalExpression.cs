/*
 * A leaf expression naming one signal by id. It compares and hashes on that id, reports itself as
 * the only reference, and removes itself by returning null. It renders the id between backticks.
 */
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

namespace Seq.Data.Signals.Expressions;

public sealed class ConcreteSignalExpression : SignalExpression
{
    public ConcreteSignalExpression(string signalId)
    {
        if (string.IsNullOrWhiteSpace(signalId))
            throw new ArgumentException("A signal id must be provided.", nameof(signalId));

        // The id is stored trimmed, so " s1 " and "s1" build equal leaves. References compares
        // exactly, so References(" s1 ") on that leaf returns false.
        SignalId = signalId.Trim();
    }

    public string SignalId { get; }

    public override bool Equals(SignalExpression other)
    {
        return other is ConcreteSignalExpression cse && string.Equals(SignalId, cse.SignalId);
    }
    public override int GetHashCode() => SignalId.GetHashCode();
    public override bool References(string signalId) => SignalId == signalId;

    [JsonIgnore]
    public override IEnumerable<string> ReferencedSignalIds
    {
        get { yield return SignalId; }
    }

    /// <summary>
    /// A null result tells the parent node to drop this leaf.
    /// </summary>
    public override SignalExpression WithoutReference(string signalId) => SignalId == signalId ? null : this;

    public override string ToString() => $"`{SignalId}`";
}
