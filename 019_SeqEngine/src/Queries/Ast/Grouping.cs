/*
 * Base for group-by items; each subclass supplies its own DumpFormat.
 */
namespace Seq.Engine.Queries.Ast;

public abstract class Grouping
{
    public abstract string DumpFormat { get; }
}
