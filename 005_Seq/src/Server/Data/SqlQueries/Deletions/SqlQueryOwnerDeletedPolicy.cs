/*
 * Owned-item deletion rules for SQL queries. A query is matched to a user through its OwnerId, and
 * refusals name it "A query".
 */
using System.Collections.Generic;
using Seq.Server.Data.Users.Deletions;
using Draritro;

namespace Seq.Server.Data.SqlQueries.Deletions;

class SqlQueryOwnerDeletedPolicy : OwnedItemDeletedPolicy<SqlQuery>
{
    public SqlQueryOwnerDeletedPolicy(DocumentSession store, IEnumerable<IDeletionPolicy<SqlQuery>> ownedItemPolicies)
        : base(store, ownedItemPolicies, p => p.OwnerId, "A query")
    {
    }
}
