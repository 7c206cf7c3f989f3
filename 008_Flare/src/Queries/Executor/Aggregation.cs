/*
 * Abstract aggregate that takes values row by row, merges in another aggregate, copies itself and
 * calculates a result.
 */
namespace Flare.Queries.Executor
{
    internal abstract class Aggregation
    {
        public abstract object Calculate();
        public abstract void Update(object value, QueryExecutionState state);
        public abstract void Extend(Aggregation nextWindow, QueryExecutionState state);
        public abstract Aggregation Copy();
    }
}
