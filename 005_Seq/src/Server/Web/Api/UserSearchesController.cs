/*
 * Serves a user's search history under api/users/{id}/searches: reading recent and pinned
 * searches, updating one item by marking it used or pinning or unpinning it, and clearing the
 * history. Each action first requires the route id to equal the caller's principal id, then calls
 * the lazily created UserSearchHistory with the request's document session. Every response is
 * marked no-cache after the action runs.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Users;
using Seq.Data.Security;
using Seq.Server.Features.History;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api;

[Route("api/users")]
[SeqApiController(NoResourceGroup = true)]
class UserSearchesController : SeqAspNetCoreController
{
    /// <summary>
    /// The history service is lazy, so it is only created when an action gets past the principal
    /// check.
    /// </summary>
    readonly Lazy<UserSearchHistory> _history;

    public UserSearchesController(Lazy<UserSearchHistory> history)
    {
        _history = history;
    }

    public override void OnActionExecuted(Microsoft.AspNetCore.Mvc.Filters.ActionExecutedContext context)
    {
        base.OnActionExecuted(context);
        // No-cache is set after the base handler runs, so every action's response, including 401s,
        // tells caches not to keep per-user history.
        SetNoCache(context.HttpContext);
    }

    [HttpGet, Route("{id}/searches"), Demand(Permission.Read, Verify = "Only the principal's own search history can be retrieved.")]
    public IActionResult GetSearchHistory(string id)
    {
        // The string comparison is ordinal and case-sensitive. A mismatch returns 401 before any
        // history is loaded.
        if (CurrentPrincipal.Id != id)
            return Unauthorized();

        _history.Value.GetHistory(LazyDocumentSession, id, out var recent, out var pinned);
        // The resource id is the route id with the "searchhistory-" prefix, so id "user-1" gives
        // "searchhistory-user-1". MakeLiteral fills {id} in both link templates.
        var resource = new SearchHistoryEntity
        {
            Id = "searchhistory-" + id,
            RetainedRecentSearches = UserSearchHistory.RetainedRecentSearches,
            Recent = recent,
            Pinned = pinned,
            Links =
            {
                ["Self"] = new Link("api/users/{id}/searches").MakeLiteral(new { id }),
                ["Update"] = new Link("api/users/{id}/searches/update").MakeLiteral(new { id })
            }
        };

        return Json(resource);
    }

    [HttpPost, Route("{id}/searches/update"), Demand(Permission.Write, Verify = "Only the principal's own search history can be updated.")]
    public IActionResult UpdateSearchHistoryItem(string id)
    {
        if (CurrentPrincipal.Id != id)
            return Unauthorized();

        var searchStatus = ReadBody<SearchHistoryItemPart>();
        // Any action value other than the three handled ones reaches the default branch and throws
        // InvalidOperationException instead of returning a 4xx result.
        switch (searchStatus.Action)
        {
            case SearchHistoryItemAction.MarkUsed:
                // ReSharper disable once PossibleNullReferenceException
                _history.Value.MarkUsed(LazyDocumentSession, id, searchStatus.Search);
                break;
            case SearchHistoryItemAction.Pin:
                // Pin and Unpin receive the resolved session, while MarkUsed above receives the
                // lazy session itself.
                _history.Value.Pin(LazyDocumentSession.Value, id, searchStatus.Search);
                break;
            case SearchHistoryItemAction.Unpin:
                _history.Value.Unpin(LazyDocumentSession.Value, id, searchStatus.Search);
                break;
            default:
                throw new InvalidOperationException("Invalid search history item status");
        }

        // An empty JSON object is the success body for updates and clears.
        return Json(new { });
    }

    [HttpDelete, Route("{id}/searches"), Demand(Permission.Write, Verify = "Only the principal's own search history can be cleared.")]
    public IActionResult ClearSearchHistory(string id)
    {
        if (CurrentPrincipal.Id != id)
            return Unauthorized();

        _history.Value.Clear(LazyDocumentSession.Value, id);
        return Json(new { });
    }
}
