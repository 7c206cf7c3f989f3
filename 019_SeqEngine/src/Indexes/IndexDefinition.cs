/*
 * Describes an index to build: a required description, a mutable kind and encoding, a lazily built
 * filter expression, and an optional fixed id.
 */
using Flare;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Indexes;

public class IndexDefinition
{
	public string Description { get; }
	public Key? FixedId { get; }

	public IndexKind Kind { get; set; }
	public IndexEncoding Encoding { get; set; }

	public Lazy<SeqExpression> Expression { get; }

	public IndexDefinition(string description, IndexKind kind, IndexEncoding encoding, Lazy<SeqExpression> expression, Key? fixedId = null)
	{
		// A fixed id equal to Key.Empty is rejected, while null means that no fixed id is set.
		if (fixedId == Key.Empty) throw new ArgumentOutOfRangeException(nameof(fixedId));

		Description = description ?? throw new ArgumentNullException(nameof(description));
		FixedId = fixedId;
		Kind = kind;
		Encoding = encoding;
		Expression = expression;
	}

	public override string ToString() => Description;
}
