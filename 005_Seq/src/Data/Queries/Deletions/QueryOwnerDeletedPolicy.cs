/*
 * Hooks saved SQL queries into the shared owned-item deletion policy, passing each query's OwnerId
 * as the owner selector and "A query" as its label.
 */
using Seq.Metastore;
using Seq.Data.Users.Deletions;

namespace Seq.Data.Queries.Deletions;

class QueryOwnerDeletedPolicy : OwnedItemDeletedPolicy<Query>
{
    public QueryOwnerDeletedPolicy(DocumentSession store) :
        base(store, p => p.OwnerId, "A query")
    {
    }
}
