/*
 * Serves one user's search history over HTTP: reading it, changing a single entry, and clearing
 * it. Each action first checks that the route id equals the current principal's id. Only then does
 * it pass the document session and that id to the shared `UserSearchHistory` service. After every
 * action, including an early `Unauthorized` return, `OnActionExecuted` applies `SetNoCache` to the
 * response.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Features.History;
using Seq.Web.Security;
using Seq.Api.Model;
using Seq.Api.Model.Users;
using Seq.Data.Security;

namespace Seq.Web.Api;

// Manages the lists of recently used and pinned search queries
[Route("api/users")]
[SeqApiController(NoResourceGroup = true)]
class UserSearchesController(System.Lazy<UserSearchHistory> history) : SeqAspNetCoreController
{
    /// <summary>
    /// Requests rejected by the id check return before `.Value` is read, so for them the
    /// `UserSearchHistory` instance is never created.
    /// </summary>
    readonly System.Lazy<UserSearchHistory> _history = history;

    public override void OnActionExecuted(Microsoft.AspNetCore.Mvc.Filters.ActionExecutedContext context)
    {
        base.OnActionExecuted(context);
        SetNoCache(context.HttpContext);
    }

    [HttpGet]
    [Route("{id}/searches")]
    [Demand(Permission.Read, Verify="Only the principal's own search history can be retrieved.")]
    public IActionResult GetSearchHistory(string id)
    {
        // This is an ordinal, case-sensitive string comparison, so a route id that differs from
        // the principal's id only in letter case is also refused.
        if (CurrentPrincipal.Id != id)
            return Unauthorized();

        _history.Value.GetHistory(LazyDocumentSession, id, out var recent, out var pinned);

        // The id is built by prefixing, so route id `user-1` gives `searchhistory-user-1`.
        // `RetainedRecentSearches` reports the static limit alongside the lists.
        var entity = new SearchHistoryEntity
        {
            Id = "searchhistory-" + id,
            RetainedRecentSearches = UserSearchHistory.RetainedRecentSearches,
            Recent = recent,
            Pinned = pinned,
        };
        // Both links are expanded with the literal route id, so clients follow them without
        // filling in templates.
        entity.Links["Self"] = new Link("api/users/{id}/searches").MakeLiteral(new { id });
        entity.Links["Update"] = new Link("api/users/{id}/searches/update").MakeLiteral(new { id });

        return Json(entity, false);
    }

    [HttpPost]
    [Route("{id}/searches/update")]
    [Demand(Permission.Write, Verify="Only the principal's own search history can be updated.")]
    public async Task<IActionResult> UpdateSearchHistoryItem(string id)
    {
        if (CurrentPrincipal.Id != id)
            return Unauthorized();

        // The body's `Action` decides which single history operation runs on `part.Search`.
        var part = await ReadBodyAsync<SearchHistoryItemPart>();

        switch (part.Action)
        {
            case SearchHistoryItemAction.MarkUsed:
                _history.Value.MarkUsed(LazyDocumentSession, id, part.Search);
                break;
            case SearchHistoryItemAction.Pin:
                _history.Value.Pin(LazyDocumentSession.Value, id, part.Search);
                break;
            case SearchHistoryItemAction.Unpin:
                _history.Value.Unpin(LazyDocumentSession.Value, id, part.Search);
                break;
            default:
                // An unrecognised `Action` value throws rather than returning success with nothing
                // done.
                throw new System.InvalidOperationException("Invalid search history item status");
        }

        return Json(new { }, false);
    }

    // Removes the principal's recently-used and pinned searches
    [HttpDelete]
    [Route("{id}/searches")]
    [Demand(Permission.Write, Verify="Only the principal's own search history can be cleared.")]
    public IActionResult ClearSearchHistory(string id)
    {
        if (CurrentPrincipal.Id != id)
            return Unauthorized();

        _history.Value.Clear(LazyDocumentSession.Value, id);

        return Json(new { }, false);
    }
}
