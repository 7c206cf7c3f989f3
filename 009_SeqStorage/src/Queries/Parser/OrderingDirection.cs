/*
 * The two sort directions, ascending and descending, for queries.
 */
namespace Seq.Storage.Queries.Parser
{
    enum OrderingDirection
    {
        Ascending,
        Descending
    }
}
