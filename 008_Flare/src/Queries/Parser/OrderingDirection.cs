/*
 * The two sort directions a query's ordering can take.
 */
namespace Flare.Queries.Parser
{
    enum OrderingDirection
    {
        Ascending,
        Descending
    }
}
