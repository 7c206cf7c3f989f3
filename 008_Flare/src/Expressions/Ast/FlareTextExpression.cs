using System;

namespace Flare.Expressions.Ast
{
    /// <summary>
    /// Free text or a regular expression that is searched for in the event's message.
    /// </summary>
    public class FlareTextExpression : FlareExpression
    {
        public FlareTextExpression(string text, FlareTextMatching matching)
        {
            Text = text ?? throw new ArgumentNullException(nameof(text));
            Matching = matching;
        }

        public string Text { get; }
        public FlareTextMatching Matching { get; }

        public override bool IsEquivalent(FlareExpression expr) =>
            expr is FlareTextExpression tx && tx.Text == Text && tx.Matching == Matching;
    }
}
