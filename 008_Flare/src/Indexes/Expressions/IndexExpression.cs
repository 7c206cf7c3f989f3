using System.Text;

namespace Flare.Indexes.Expressions {
  /// <summary>
  /// Model of a plan of operations over series of index events, or other index query expressions.
  /// </summary>
  public abstract class IndexExpression {
    /// <summary>
    /// Formats the expression in an equivalent Flare language representation.
    /// </summary>
    public sealed override string ToString() {
      // Capacity 65 holds two 32-character IDs and one operator.
      var sb = new StringBuilder(65);
      ToString(sb);
      return sb.ToString();
    }

    public abstract void ToString(StringBuilder sb);
  }
}
