/*
 * Declares how an API query entity is turned into a new query document.
 */
using Seq.Server.Data.Documents.Queries;
using Seq.Api.Model.Queries;

namespace Seq.Server.Web.Api.Queries
{
    public interface IQueryEntityMapper
    {
        Query MapToNewDocument(QueryEntity queryEntity);
    }
}
