/*
 * Serves the SQL query REST resource, letting callers list, read, create, update and remove saved
 * queries that are either shared (no owner) or personal to the calling principal. The action
 * methods hand off to base-class helpers, which call back into the overrides here. LoadSingle and
 * Items limit what can be read, ToNewDocument and ToExistingDocument check and map incoming
 * entities, OnRemoving guards deletion, and ToEntity shapes responses. Ownership is compared
 * case-insensitively against CurrentPrincipal.OnBehalfOfUserId, and protected queries need the
 * Project permission to create, change or remove. Updates take an optional version query parameter
 * for optimistic concurrency.
 */
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.SqlQueries;
using Seq.Data.SqlQueries;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Server.Web.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Seq.Server.Web.Api
{
    [Route("api/sqlqueries")]
    class SqlQueriesController : EntityResourceController<SqlQueryEntity, SqlQuery>
    {
        protected override ResourceGroup DescribeResourceGroup()
        {
            var result = base.DescribeResourceGroup();
            // The base links are replaced so the Item template advertises the version parameter
            // and the Items template advertises the ownerId and shared filters that Items reads.
            result.Links.Remove("Items");
            result.Links.Remove("Item");
            result.Links.Add("Item", Qualify("/{id}{?version}"));
            result.Links.Add("Items", Qualify("/{?ownerId,shared}"));
            return result;
        }

        [HttpGet, Route("")]
        [Demand(Permission.Read, Verify = "Users can only read shared SQL queries, and those that they own.")]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpPost, Route("")]
        [Demand(Permission.Write, Verify = "Users can only create shared SQL queries or personally owned ones. The additional `Project` permission is required to create protected SQL queries.")]
        public IActionResult Create()
        {
            return CreateEntity();
        }

        [HttpGet, Route("{id}")]
        [Demand(Permission.Read, Verify = "Users can only read shared SQL queries, and those that they own.")]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpPut, Route("{id}")]
        [Demand(Permission.Write, Verify = "Users can only update shared SQL queries and those that they own. The additional `Project` permission is required to update protected SQL queries.")]
        public IActionResult Update(string id)
        {
            return UpdateEntity(id);
        }

        [HttpDelete, Route("{id}")]
        [Demand(Permission.Write, Verify = "Users can only remove shared SQL queries and those that they own. The additional `Project` permission is required to remove protected SQL queries.")]
        public IActionResult Remove(string id)
        {
            return RemoveEntity(id);
        }

        [HttpGet, Route("template")]
        [Demand(Permission.Write)]
        public IActionResult GetTemplate()
        {
            return GetTemplateEntity();
        }

        [HttpGet, Route("resources")]
        [Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override bool LoadSingle(string id, out SqlQuery document)
        {
            // A loaded query with a null owner is shared and passes; one owned by a different
            // principal is refused with 403 instead of being returned.
            if (!base.LoadSingle(id, out document))
                return false;

            if (document.OwnerId != null &&
                !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal SQL queries are available.", HttpStatusCode.Forbidden);

            return true;
        }

        protected override SqlQuery ToNewDocument(SqlQueryEntity entity)
        {
            if (entity.OwnerId != null &&
                !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal SQL queries can be created.", HttpStatusCode.Forbidden);

            if (entity.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
                throw new BadRequestException("Only administrators can create protected SQL queries.", HttpStatusCode.Forbidden);

            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A SQL query title is required.", HttpStatusCode.BadRequest);

            var doc = new SqlQuery(entity.Title, entity.Sql ?? "");
            // The owner must be set before ToExistingDocument runs; otherwise its rule against
            // turning a shared query personal would reject every new personal query, because the
            // new document would still look shared.
            doc.OwnerId = entity.OwnerId;

            // ToExistingDocument repeats the permission and owner checks and copies the remaining
            // fields, including Description, which is why the generated description is applied
            // only afterwards.
            ToExistingDocument(entity, doc);

            if (string.IsNullOrWhiteSpace(doc.Description))
            {
                // Only a principal that is a User gets the generated description; with any other
                // principal a blank description stays blank.
                var user = CurrentPrincipal as User;
                if (user != null)
                    doc.Description = "Created by `" + user.Username + "`";
            }

            return doc;
        }

        protected override void ToExistingDocument(SqlQueryEntity entity, SqlQuery document)
        {
            // The Project permission lifts both protection checks. Without it a caller may neither
            // mark a query protected nor touch one already protected, so removing protection also
            // needs Project.
            if (!CurrentPrincipalHasPermission(Permission.Project))
            {
                if (entity.IsProtected)
                    throw new BadRequestException("Only administrators and project owners can update protected SQL queries.", HttpStatusCode.Forbidden);
                if (document.IsProtected)
                    throw new BadRequestException("The SQL query is protected and can be updated by administrators and project owners only.", HttpStatusCode.Forbidden);
            }

            // Both the requested and the stored owner must be null or the caller, so a caller can
            // neither edit another user's query nor hand their own query to someone else.
            if ((entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)) ||
                (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)))
                throw new BadRequestException("Only shared or personal SQL queries can be edited.", HttpStatusCode.Forbidden);

            // The reverse move, personal to shared (entity owner null, stored owner set), passes
            // this check.
            if (entity.OwnerId != null && document.OwnerId == null)
            {
                throw new BadRequestException("Shared SQL queries cannot be converted into personal queries. "
                    + "If this is necessary, create a personal clone of the query and remove the shared copy.", HttpStatusCode.BadRequest);
            }

            var ownerId = Normalize(entity.OwnerId);
            if (ownerId != null)
                RequireId<User>(ownerId);

            // If the client sends version=3 but the stored Version is now 4, the update is
            // rejected with 409. A missing or non-numeric version skips the check entirely.
            var version = Request.Query["version"];
            int edit;
            if (!string.IsNullOrWhiteSpace(version) && int.TryParse(version, out edit) && edit != document.Version)
                throw new BadRequestException("The SQL query was edited by another user. Please undo and re-apply your changes.", HttpStatusCode.Conflict);

            // The version is bumped only when the document already has an Id, so a document built
            // in ToNewDocument without an Id keeps the version it was constructed with.
            if (document.Id != null)
                ++document.Version;

            // The title is checked here as well because updates reach this method without going
            // through ToNewDocument.
            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("An SQL query title is required.", HttpStatusCode.BadRequest);

            document.Title = entity.Title;
            document.Description = entity.Description;
            document.Sql = entity.Sql ?? "";
            document.OwnerId = ownerId;
            document.IsProtected = entity.IsProtected;
        }

        protected override SqlQueryEntity ToEntity(SqlQuery document)
        {
            if (document == null) throw new ArgumentNullException("document");
            var result = base.ToEntity(document);
            // The Self link carries the current Version, so a client that uses it for an update
            // supplies the value the concurrency check compares against.
            result.Links["Self"] = Qualify("/{id}{?version}", new { document.Id, document.Version });
            result.Title = document.Title;
            result.Description = document.Description;
            result.Sql = document.Sql;
            result.IsProtected = document.IsProtected;
            result.OwnerId = document.OwnerId;
            return result;
        }

        protected override IEnumerable<SqlQuery> Items()
        {
            var requestedOwnerId = Request.Query["ownerId"];
            // Clients on API versions below 6 always get shared queries, as though shared had been
            // requested.
            var shared = DefaultedBoolQuery("shared") || AcceptedApiVersion < 6;

            // With no ownerId and shared off there is nothing to select, so the request is
            // rejected rather than returning every query.
            if (string.IsNullOrEmpty(requestedOwnerId) && !shared)
                throw new BadRequestException("Only shared or personal SQL queries can be requested.", HttpStatusCode.BadRequest);

            var includeOwner = !string.IsNullOrEmpty(requestedOwnerId);
            if (includeOwner)
            {
                // A caller may list only their own personal queries; naming another owner gives
                // 403.
                if (!((string)requestedOwnerId).Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                    throw new BadRequestException("Only shared or personal SQL queries can be requested.", HttpStatusCode.Forbidden);
                RequireId<User>(requestedOwnerId);
            }

            // For example, an ownerId matching the caller with shared=false returns only that
            // caller's queries; adding shared=true also returns every query whose owner is null.
            return base.Items().Where(d =>
                (includeOwner && ((string)requestedOwnerId).Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase))
                || (shared && d.OwnerId == null));
        }

        protected override void OnRemoving(SqlQuery document)
        {
            // Same rules as updates: protected queries need Project, and personal ones may be
            // removed only by their owner.
            if (document.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
                throw new BadRequestException("Only administrators and project owners can remove protected SQL queries.", HttpStatusCode.Forbidden);

            if (document.OwnerId != null &&
                !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal SQL queries can be removed.", HttpStatusCode.Forbidden);
        }

        protected override SqlQueryEntity MakeTemplate()
        {
            var result = base.MakeTemplate();
            result.Title = "New SQL Query";
            // The template defaults to a personal query when the principal is a User, and to a
            // shared one (null owner) for any other principal.
            result.OwnerId = (CurrentPrincipal as User)?.Id;
            return result;
        }
    }
}
