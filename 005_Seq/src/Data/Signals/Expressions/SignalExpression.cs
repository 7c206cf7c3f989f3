/*
 * Defines the abstract signal-expression tree and the factories that build it. Leaves come from
 * Concrete, while Intersect and Union wrap two operands in a binary node.
 * FromIntersectedExpressions flattens nested intersections before rebuilding a left-leaning chain.
 * JSON reading dispatches on the object's keys, with SignalId producing a leaf and Operator, Left
 * and Right producing a binary node.
 */
using System.Runtime.CompilerServices;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seq.Data.Signals.Expressions;

[JsonConverter(typeof(SignalExpressionJsonConverter))]
public abstract class SignalExpression : IEquatable<SignalExpression>
{
    public abstract bool Equals(SignalExpression other);
    public abstract override int GetHashCode();
    public abstract bool References(string signalId);

    [JsonIgnore]
    public abstract IEnumerable<string> ReferencedSignalIds { get; }

    public abstract SignalExpression WithoutReference(string signalId);
    public abstract override string ToString();

    /// <summary>
    /// Object equality delegates to the typed Equals, so any non-expression or null argument
    /// returns false.
    /// </summary>
    public override bool Equals(object obj)
    {
        return obj is SignalExpression other && Equals(other);
    }

    bool IEquatable<SignalExpression>.Equals(SignalExpression other)
    {
        return Equals(other);
    }

    public static SignalExpression Concrete(string signalId)
    {
        if (signalId == null)
            throw new ArgumentNullException(nameof(signalId));

        return new ConcreteSignalExpression(signalId);
    }

    public static SignalExpression Intersect(SignalExpression lhs, SignalExpression rhs)
    {
        if (lhs == null) throw new ArgumentNullException(nameof(lhs));
        if (rhs == null) throw new ArgumentNullException(nameof(rhs));

        return new BinarySignalExpression(SignalExpressionOperator.Intersect, lhs, rhs);
    }

    public static SignalExpression Union(SignalExpression lhs, SignalExpression rhs)
    {
        if (lhs == null) throw new ArgumentNullException(nameof(lhs));
        if (rhs == null) throw new ArgumentNullException(nameof(rhs));

        return new BinarySignalExpression(SignalExpressionOperator.Union, lhs, rhs);
    }

    /// <summary>
    /// Each id becomes a leaf, so an empty sequence yields null and a single id yields just its
    /// leaf.
    /// </summary>
    public static SignalExpression FromIntersectedIds(IEnumerable<string> ids)
    {
        if (ids == null)
            throw new ArgumentNullException(nameof(ids));

        return FromIntersectedExpressions(ids.Select(Concrete).ToArray());
    }

    /// <summary>
    /// Collects all intersection operands into a flat list and drops null arguments, while union
    /// nodes stay as single operands.
    /// </summary>
    public static SignalExpression FromIntersectedExpressions(params SignalExpression[] intersected)
    {
        var expressions = intersected
            .SelectMany(expr => Flatten(expr))
            .ToList();

        // Zero operands return null. One operand is returned as is. More operands fold from the
        // left, so [a, b, c] becomes (`a` Intersect `b`) Intersect `c`.
        return expressions.Count switch
        {
            0 => null!,
            1 => expressions.Single(),
            _ => expressions.Aggregate(Intersect)
        };

        // Recurses through Intersect nodes only, yielding their leaves left to right. For example,
        // (`a` Intersect `b`) Intersect `c` yields a, b and c.
        static IEnumerable<SignalExpression> Flatten(SignalExpression expr)
        {
            if (expr is BinarySignalExpression { Operator: SignalExpressionOperator.Intersect } b)
            {
                foreach (var e in Flatten(b.Left))
                    yield return e;

                foreach (var e in Flatten(b.Right))
                    yield return e;
            }
            else if (expr != null)
            {
                yield return expr;
            }
        }
    }
}

/// <summary>
/// Linked to SignalExpression through the attribute on that class, so this converter handles reads
/// for the whole tree.
/// </summary>
internal class SignalExpressionJsonConverter : JsonConverter
{
    /// <summary>
    /// With no setter this stays false, so Json.NET writes expressions with its default object
    /// serializer and WriteJson is not called.
    /// </summary>
    public override bool CanWrite { get; }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        // A JSON null token is returned as a null expression.
        if (reader.TokenType == JsonToken.Null)
            return null;

        var obj = JObject.Load(reader);

        // A SignalId key takes priority and yields a leaf. Its constructor trims the id and
        // rejects a blank one.
        if (obj.TryGetValue("SignalId", out var token))
            return new ConcreteSignalExpression(token.Value<string>());

        // A binary node needs all three keys and an operator string that parses to a
        // SignalExpressionOperator. Otherwise reading falls through to the error below.
        if (obj.TryGetValue("Operator", out var opToken) &&
            Enum.TryParse<SignalExpressionOperator>(opToken.Value<string>(), out var op) &&
            obj.TryGetValue("Left", out var leftToken) &&
            obj.TryGetValue("Right", out var rightToken))
        {
            // Converting the operands to SignalExpression re-enters this converter, so nested
            // trees of any depth are rebuilt.
            return new BinarySignalExpression(op, leftToken.ToObject<SignalExpression>(), rightToken.ToObject<SignalExpression>());
        }

        throw new JsonSerializationException("Invalid signal expression; path " + reader.Path);
    }

    public override bool CanConvert(Type objectType) => objectType == typeof(SignalExpression);
}
