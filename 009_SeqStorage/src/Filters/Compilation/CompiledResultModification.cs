/*
 * Defines a callback that transforms one lifted filter result into another.
 */
namespace Seq.Storage.Filters.Compilation
{
    public delegate object CompiledResultModification(object liftedResult);
}
