/*
 * Base for aggregations that are fed values one by one, then calculated.
 */
namespace Seq.Storage.Queries.Executor
{
    abstract class Aggregation
    {
        public abstract object Calculate();
        public abstract void Update(object value, QueryExecutionState state);
    }
}
