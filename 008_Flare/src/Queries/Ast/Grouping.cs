/*
 * Abstract base for group-by keys, each supplying its own dump text.
 */
namespace Flare.Queries.Ast
{
    public abstract class Grouping
    {
        public abstract string DumpFormat { get; }
    }
}
