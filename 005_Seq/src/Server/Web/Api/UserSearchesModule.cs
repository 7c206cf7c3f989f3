/*
 * Serves a user's own search history under api/users/{id}/searches: a GET returns the recent and
 * pinned searches with self and update links, and a POST applies one status change to a single
 * search. Both routes go through the lazily created UserSearchHistory together with the request's
 * document session. This module's authorization check passes only when the route id equals the
 * caller's id. A no-cache step is appended to the end of every response pipeline.
 */
using System;
using System.Collections.Generic;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Users;
using Seq.Server.Features.History;

namespace Seq.Server.Web.Api
{
    class UserSearchesModule : SeqNancyModule
    {
        readonly Lazy<UserSearchHistory> _history;

        public UserSearchesModule(Lazy<UserSearchHistory> history) : base("api/users")
        {
            _history = history;

            Get["/{id}/searches"] = p => GetSearchHistory(p.id);
            Post["/{id}/searches/update"] = p => UpdateSearchHistoryItem(p.id);

            After.AddItemToEndOfPipeline(SetNoCache);
        }

        protected override bool IsAuthorized()
        {
            return CurrentPrincipal.Id == Context.Parameters.id;
        }

        Response GetSearchHistory(string userId)
        {
            List<string> recent, pinned;
            // GetHistory and MarkUsed receive the lazy session itself, while Pin and Forget below
            // receive LazyDocumentSession.Value, which opens the session.
            _history.Value.GetHistory(LazyDocumentSession, userId, out recent, out pinned);
            var result = new SearchHistoryEntity
            {
                Id = $"searchhistory-{userId}",
                RetainedRecentSearches = _history.Value.RetainedRecentSearches,
                Recent = recent,
                Pinned = pinned,
                Links =
                {
                    ["Self"] = new Link("api/users/{id}/searches", new { id = userId }),
                    ["Update"] = new Link("api/users/{id}/searches/update", new { id = userId }),
                }
            };
            return Json(result);
        }

        Response UpdateSearchHistoryItem(string userId)
        {
            var partIn = ReadBody<SearchHistoryItemPart>();
            // One POST changes one search; the body's Status picks which history operation runs.
            switch (partIn.Status)
            {
                case SearchHistoryItemStatus.Used:
                    _history.Value.MarkUsed(LazyDocumentSession, userId, partIn.Search);
                    break;
                case SearchHistoryItemStatus.Pinned:
                    _history.Value.Pin(LazyDocumentSession.Value, userId, partIn.Search);
                    break;
                case SearchHistoryItemStatus.Forgotten:
                    _history.Value.Forget(LazyDocumentSession.Value, userId, partIn.Search);
                    break;
                default:
                    // A status outside Used, Pinned and Forgotten ends the request with an
                    // exception rather than a JSON reply.
                    throw new InvalidOperationException("Invalid search history item status");
            }
            return Json(new {});
        }
    }
}
