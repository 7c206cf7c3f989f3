/*
 * Serves saved SQL queries under api/sqlqueries, where a query is either shared (null OwnerId) or
 * personal (OwnerId set to a user id). Actions delegate to the inherited entity helpers, which
 * call back into LoadSingle, Items, ToNewDocument, ToExistingDocument, ToEntity, OnRemoving and
 * MakeTemplate here. Owner ids are compared case-insensitively with
 * CurrentPrincipal.OnBehalfOfUserId, so a principal reaches shared queries and the personal ones
 * of that user. Protected queries additionally need the Project permission to create, change or
 * remove, and updates can carry a version for conflict detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Queries;
using Seq.Data.Queries;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Web.Security;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace Seq.Web.Api
{
    [Route("api/sqlqueries")]
    [SeqApiController(CollectionName = "SqlQueries")]
    class QueriesController : EntityResourceController<QueryEntity, Query>
    {
        public QueriesController():
            base("sqlqueries")
        {
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var g = base.DescribeResourceGroup();

            g.Links.Remove("Items");
            g.Links.Remove("Item");
            // Item links advertise the version parameter that ToExistingDocument checks, and Items
            // links advertise the ownerId and shared filters read by Items.
            g.Links.Add("Item", Qualify("/{id}{?version}"));
            g.Links.Add("Items", Qualify("/{?ownerId,shared}"));

            return g;
        }

        [HttpGet]
        [Route("")]
        [Demand(Permission.Read, Verify = "Users can only read shared queries, and those that they own.")]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpPost]
        [Route("")]
        [Demand(Permission.Write, Verify = "Users can only create shared queries or personally owned ones. The additional `Project` permission is required to create protected queries.")]
        public Task<IActionResult> Create()
        {
            return CreateEntityAsync();
        }

        [HttpGet]
        [Route("{id}")]
        [Demand(Permission.Read, Verify = "Users can only read shared queries, and those that they own.")]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpPut]
        [Route("{id}")]
        [Demand(Permission.Write, Verify = "Users can only update shared queries and those that they own. The additional `Project` permission is required to update protected queries.")]
        public Task<IActionResult> Update(string id)
        {
            return UpdateEntityAsync(id);
        }

        [HttpDelete]
        [Route("{id}")]
        [Demand(Permission.Write, Verify = "Users can only remove shared queries and those that they own. The additional `Project` permission is required to remove protected queries.")]
        public IActionResult Remove(string id)
        {
            return RemoveEntity(id);
        }

        [HttpGet]
        [Route("template")]
        [Demand(Permission.Write)]
        public IActionResult GetTemplate()
        {
            return GetTemplateEntity();
        }

        [HttpGet]
        [Route("resources")]
        [Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override bool LoadSingle(string id, out Query document)
        {
            // A missing query is left to the base result; an existing personal query of another
            // user throws 403 instead, while shared queries pass.
            if (!base.LoadSingle(id, out document))
                return false;

            if (document.OwnerId != null &&
                !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal queries are available.", HttpStatusCode.Forbidden);

            return true;
        }

        protected override Query ToNewDocument(QueryEntity entity)
        {
            // Ownership, protection and title are all checked before the document is built; Sql
            // falls back to an empty string when omitted.
            if (entity.OwnerId != null &&
                !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal queries can be created.", HttpStatusCode.Forbidden);

            if (entity.IsProtected &&
                !CurrentPrincipalHasPermission(Permission.Project))
                throw new BadRequestException("Only administrators can create protected queries.", HttpStatusCode.Forbidden);

            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A query title is required.", HttpStatusCode.BadRequest);
            
            var document = new Query(entity.Title, entity.Sql ?? "")
            {
                OwnerId = entity.OwnerId
            };

            // The new document already carries entity.OwnerId here, so the shared-to-personal
            // check in ToExistingDocument does not fire for creation while its other checks and
            // the field copy still apply.
            ToExistingDocument(entity, document);

            // Runs after the copy so a blank description from the request is replaced, but only
            // when the principal is a User; other principals leave it blank.
            if (string.IsNullOrWhiteSpace(document.Description))
            {
                if (CurrentPrincipal is User u)
                    document.Description = "Created by `" + u.Username + "`";
            }
            
            return document;
        }

        protected override void ToExistingDocument(QueryEntity entity, Query document)
        {
            // Non-Project callers are blocked both from marking a query protected and from
            // touching one that already is, so they can neither add nor remove protection.
            if (!CurrentPrincipalHasPermission(Permission.Project))
            {
                if (entity.IsProtected)
                    throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can update protected queries.", HttpStatusCode.Forbidden);

                if (document.IsProtected)
                    throw new BadRequestException("The query is protected and can be updated by users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) only.", HttpStatusCode.Forbidden);
            }

            // Both the requested owner and the stored owner must be null or the caller's own user
            // id, so a query cannot be handed to or taken from another user.
            if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase) ||
                document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal queries can be edited.", HttpStatusCode.Forbidden);
            
            // Only shared to personal is refused; personal to shared (entity owner null, document
            // owner set) passes and the owner is cleared below.
            if (entity.OwnerId != null && document.OwnerId == null)
                throw new BadRequestException("Shared queries cannot be converted into personal queries. If this is necessary, create a personal clone of the query and remove the shared copy.", HttpStatusCode.BadRequest);

            var ownerId = Normalize(entity.OwnerId);
            if (ownerId != null)
                RequireId<User>(ownerId);
            
            // The version is optional and a missing or non-numeric value skips the check. For
            // example version=3 against a stored Version of 4 fails with 409 Conflict.
            var version = Request.Query["version"];
            if (!string.IsNullOrWhiteSpace(version) &&
                int.TryParse(version, out var vVal) &&
                vVal != document.Version)
            {
                throw new BadRequestException("The query was edited by another user. Please undo and re-apply your changes.", HttpStatusCode.Conflict);
            }

            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A query title is required.", HttpStatusCode.BadRequest);

            // Every check runs before any field is written, so a rejected update leaves the
            // document unchanged.
            document.Title = entity.Title;
            document.Description = entity.Description;
            document.Sql = entity.Sql ?? "";
            document.OwnerId = ownerId;
            document.IsProtected = entity.IsProtected;
        }

        protected override QueryEntity ToEntity(Query document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            
            var entity = base.ToEntity(document);
            // The Self link embeds the current version, so a client that sends its update to this
            // link gets the conflict check.
            entity.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });
            entity.Title = document.Title;
            entity.Description = document.Description;
            entity.Sql = document.Sql;
            entity.IsProtected = document.IsProtected;
            entity.OwnerId = document.OwnerId;
            return entity;
        }

        protected override IEnumerable<Query> Items()
        {
            var ownerId = Request.Query["ownerId"];
            // Clients below API version 6 get shared queries included without asking. For example
            // an API 5 client with no parameters receives every shared query, while an API 6
            // client with neither ownerId nor shared=true gets 400.
            var shared = DefaultedBoolQuery("shared") || AcceptedApiVersion < 6;
            if (string.IsNullOrEmpty(ownerId) && !shared)
                throw new BadRequestException("Only shared or personal queries can be requested.", HttpStatusCode.BadRequest);

            var includeOwner = !string.IsNullOrEmpty(ownerId);
            // The owner id goes through RequireId<User> before it is compared with the caller, and
            // naming any other user gives 403.
            if (includeOwner)
                RequireId<User>(ownerId!);
            if (includeOwner && !((string)ownerId)!.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal queries can be requested.", HttpStatusCode.Forbidden);

            // The result joins the caller's personal queries with, when shared is set, the ones
            // with no owner; ownerId=u1&shared=true returns both kinds.
            return base.Items().Where(d =>
                (includeOwner && ((string)ownerId)!.Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase))
                || (shared && d.OwnerId == null));
        }

        protected override void OnRemoving(Query document)
        {
            // Protected queries need Project to remove, and personal queries may only be removed
            // by their owner.
            if (document.IsProtected &&
                !CurrentPrincipalHasPermission(Permission.Project))
                throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can remove protected queries.", HttpStatusCode.Forbidden);

            if (document.OwnerId != null &&
                !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal queries can be removed.", HttpStatusCode.Forbidden);
        }

        protected override QueryEntity MakeTemplate()
        {
            var entity = base.MakeTemplate();
            // The template is prefilled as a personal query of the current user; for principals
            // that are not a User, OwnerId stays null and the template is shared.
            entity.Title = "New Query";
            entity.OwnerId = (CurrentPrincipal as User)?.Id;
            return entity;
        }
    }
}
