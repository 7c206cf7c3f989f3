/*
 * Manages saved views through the generic entity resource controller, overriding its hooks to
 * enforce who may see and change each view. A view whose `OwnerId` is null is shared; otherwise
 * only the user matching `CurrentPrincipal.OnBehalfOfUserId` (case-insensitive) may load, edit or
 * remove it. Protected views additionally need the `Project` permission. Creation runs
 * `ToNewDocument`, which then calls `ToExistingDocument`, so both paths get the same field checks.
 * The `version` query parameter drives an edit-conflict check, `partial` trims responses in
 * `ToEntity`, and the audit hooks record creates, updates and removals.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Seq.Api.Model;
using Seq.Api.Model.Metrics;
using Seq.Api.Model.Shared;
using Seq.Data;
using Seq.Data.Metrics;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Engine.Expressions;
using Seq.Features.Audit;
using Seq.Web.Api.Shared;
using Seq.Web.Security;

namespace Seq.Web.Api
{
    [Route("api/views")]
    class ViewsController : EntityResourceController<ViewEntity, View>
    {
        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            // The base `Item` and `Items` templates are removed so they can be re-added with the
            // extra view query parameters.
            group.Links.Remove("Items");
            group.Links.Remove("Item");

            // Re-jig the tamplates to include parameters about views, which are kind of
            // complex and shouldn't be tied up in the usual path-based resource support.

            group.Links.Add("Item", Qualify("/{id}{?version,partial}"));
            // `ownerId` and `shared` are the parameters that the `Items` override requires.
            group.Links.Add("Items", Qualify("/{?ownerId,shared,partial}"));

            return group;
        }

        [HttpGet]
        [Route("")]
        [Demand(Permission.Read, Verify = "Users can only read shared views, and those that they own.")]
        public IActionResult GetMany()
        {
            // Ownership filtering and the rule that `ownerId` or `shared` must be given are
            // applied in the `Items` override.
            return GetManyEntities();
        }

        [HttpPost]
        [Route("")]
        [Demand(Permission.Write, Verify = "Users can only create shared views or personally owned ones. The additional `Project` permission is required to create protected views.")]
        public Task<IActionResult> Create()
        {
            return CreateEntityAsync();
        }

        [HttpGet]
        [Route("{id}")]
        [Demand(Permission.Read, Verify = "Users can only read shared views, and those that they own.")]
        public IActionResult GetSingle(string id)
        {
            // The `LoadSingle` override rejects views owned by another user.
            return GetSingleEntity(id);
        }

        [HttpPut]
        [Route("{id}")]
        [Demand(Permission.Write, Verify = "Users can only update shared views and those that they own. The additional `Project` permission is required to update protected views.")]
        public Task<IActionResult> Update(string id)
        {
            return UpdateEntityAsync(id);
        }

        [HttpDelete]
        [Route("{id}")]
        [Demand(Permission.Write, Verify = "Users can only remove shared views and those that they own. The additional `Project` permission is required to remove protected views.")]
        public IActionResult Remove(string id)
        {
            // The protection and ownership checks for deletion are applied in `OnRemoving`.
            return RemoveEntity(id);
        }

        [HttpGet]
        [Route("template")]
        [Demand(Permission.Write)]
        public IActionResult GetTemplate()
        {
            // The template comes from the `MakeTemplate` override.
            return GetTemplateEntity();
        }

        [HttpGet]
        [Route("resources")]
        [Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override ViewEntity MakeTemplate()
        {
            var t = base.MakeTemplate();
            t.Title = "New View";
            // The owner is set only when the principal is a `User`; otherwise it stays null, which
            // makes the template a shared view.
            t.OwnerId = (CurrentPrincipal as User)?.Id;
            return t;
        }

        protected override bool LoadSingle(string id, out View document)
        {
            if (!base.LoadSingle(id, out document))
                return false;

            // Another user's view yields Forbidden rather than not-found. The comparison ignores
            // case, so an owner of `User-1` matches principal `user-1`.
            if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal views are available.", HttpStatusCode.Forbidden);

            return true;
        }

        protected override View ToNewDocument(ViewEntity entity)
        {
            if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal views can be created.", HttpStatusCode.Forbidden);

            if (entity.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
                throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can create protected views.", HttpStatusCode.Forbidden);

            // A null result from `Normalize` for the title aborts creation with BadRequest.
            var document = new View
            {
                Title = Normalize(entity.Title) ?? throw new BadRequestException("A title is required.", HttpStatusCode.BadRequest),
                OwnerId = entity.OwnerId
            };

            // `document.OwnerId` is already copied from the entity here, so the shared-to-personal
            // check in `ToExistingDocument` cannot fire for new views. The ownership and
            // protection checks still apply.
            ToExistingDocument(entity, document);

            // A default description is added only when it is left blank and the principal is a
            // `User`, e.g. "Created by `admin`".
            if (string.IsNullOrWhiteSpace(document.Description))
            {
                if (CurrentPrincipal is User u)
                    document.Description = "Created by `" + u.Username + "`";
            }

            return document;
        }

        protected override void ToExistingDocument(ViewEntity entity, View document)
        {
            // Both the incoming and the stored flags are checked. Without `Project`, a caller can
            // neither mark a view protected nor edit one that already is, including to unprotect
            // it.
            if (!CurrentPrincipalHasPermission(Permission.Project))
            {
                if (entity.IsProtected)
                    throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can update protected views.", HttpStatusCode.Forbidden);
                if (document.IsProtected)
                    throw new BadRequestException("The view is protected and can be updated by administrators only.", HttpStatusCode.Forbidden);
            }

            // Both the requested owner and the current owner must be either null (shared) or the
            // caller.
            if ((entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)) ||
                ((document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))))
            {
                throw new BadRequestException("Only shared or personal views can be edited.", HttpStatusCode.Forbidden);
            }

            // Personal-to-shared is allowed (an entity owner of null clears `OwnerId`), but
            // shared-to-personal is refused.
            if (entity.OwnerId != null && document.OwnerId == null)
                throw new BadRequestException("Shared views cannot be converted into personal views. If this is necessary, create a personal clone of the view and remove the shared copy.", HttpStatusCode.BadRequest);

            var ownerId = Normalize(entity.OwnerId);
            // A non-empty owner must exist as a `User`.
            if (ownerId != null) RequireId<User>(ownerId);

            // The version check is optional: a missing, blank or non-numeric `version` skips it.
            // For example, `version=3` against a stored version of 4 gives Conflict.
            if (Request.Query["version"] is var version &&
                !string.IsNullOrWhiteSpace(version) &&
                int.TryParse(version, out var versionNumber))
            {
                if (document.Version != versionNumber)
                    throw new BadRequestException("The view was edited by another user. Please undo and re-apply your changes.", HttpStatusCode.Conflict);
            }

            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A title must be supplied for the view.", HttpStatusCode.BadRequest);

            document.OwnerId = ownerId;
            document.Title = Normalize(entity.Title) ?? throw new BadRequestException("A title is required.", HttpStatusCode.BadRequest);
            document.Description = Normalize(entity.Description);
            document.IsProtected = entity.IsProtected;
            // Each collection is rebuilt from the entity and replaces the stored list rather than
            // being merged into it.
            document.Filters = entity.Filters.Select(f => f.ToDocument()).ToList();
            // Every group key is validated as it is converted. An invalid expression throws while
            // this list is being built.
            document.GroupKeyExpressions = entity.GroupKeyExpressions.Select(EnsureValidGroupKey).ToList();
            document.DimensionFilters = entity.DimensionFilters.Select(f => f.ToDocument()).ToList();
            document.PinnedMetrics = entity.PinnedMetrics.Select(m => m.ToDocument()).ToList();
        }

        protected override IEnumerable<View> Items()
        {
            var ownerId = Request.Query["ownerId"];
            var shared = DefaultedBoolQuery("shared");

            // At least one of `ownerId` or `shared=true` must be supplied.
            if (string.IsNullOrEmpty(ownerId) && !shared)
                throw new BadRequestException("Only shared or personal views can be requested.", HttpStatusCode.BadRequest);

            var includeOwner = !string.IsNullOrEmpty(ownerId);
            // The owner id must exist as a User, and it must be the current principal.
            if (includeOwner) RequireId<User>(ownerId!);
            if (includeOwner && !((string)ownerId!).Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal views can be requested.", HttpStatusCode.Forbidden);

            // `&&` binds tighter than `||`: a view passes if it is owned by the requested owner,
            // or if `shared` was asked for and it has no owner. So `ownerId=user-1&shared=true`
            // returns that user's views plus all shared ones.
            return base.Items()
                .Where(d => includeOwner && ((string)ownerId!).Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase) || shared && d.OwnerId == null);
        }

        protected override ViewEntity ToEntity(View document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            var entity = base.ToEntity(document);

            // The Self link carries the current version, so a client that PUTs back to it triggers
            // the conflict check.
            entity.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });

            entity.IsProtected = document.IsProtected;
            entity.Title = document.Title;
            entity.OwnerId = document.OwnerId;
            entity.Description = document.Description;
            // With `partial=true`, the filters, group keys, dimension filters and pinned metrics
            // are not copied from the document.
            if (!DefaultedBoolQuery("partial"))
            {
                entity.Filters = document.Filters.Select(f => f.ToApiType()).ToList();
                entity.GroupKeyExpressions = document.GroupKeyExpressions.ToList();
                entity.DimensionFilters = document.DimensionFilters.Select(f => f.ToApiType()).ToList();
                entity.PinnedMetrics = document.PinnedMetrics.Select(m => m.ToApiType()).ToList();
            }

            return entity;
        }

        protected override void OnRemoving(View document)
        {
            // Protection is checked before ownership, so an unauthorised caller deleting another
            // user's protected view receives the protection error.
            if (document.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
                throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can remove protected views.", HttpStatusCode.Forbidden);

            if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal views can be removed.", HttpStatusCode.Forbidden);
        }

        private static string EnsureValidGroupKey(string expression)
        {
            // The expression is returned unchanged, so this method can serve directly as a
            // `Select` projection.
            if (!UserExpressionSyntax.IsValidQueryExpression(expression, out var error))
                throw new BadRequestException($"The group key `{expression}` is not a valid expression. {error}", HttpStatusCode.BadRequest);

            return expression;
        }

        /// <summary>
        /// Enables the audit hooks below for create, update and remove.
        /// </summary>
        protected override bool CanAuditEntity => true;

        protected override AuditOperation BeginAuditCreate(View document)
        {
            return AuditOperation.Begin(AuditLog, CurrentPrincipal, "View", "Create", add =>
            {
                add("Entity", document, true);
            }, "Creating view {Title} with id {ViewId}", document.Title, document.Id);
        }

        protected override AuditOperation BeginAuditUpdate(View before, View after)
        {
            return AuditOperation.Begin(AuditLog, CurrentPrincipal, "View", "Update", add =>
            {
                // Both the stored and the updated view are recorded, so the audit entry captures
                // the full change.
                add("EntityBefore", before, true);
                add("EntityAfter", after, true);
            }, "Updating view with id {ViewId}", before.Id);
        }

        protected override AuditOperation BeginAuditRemove(View document)
        {
            return AuditOperation.Begin(AuditLog, CurrentPrincipal, "View", "Remove", add =>
            {
                add("Entity", document, true);
            }, "Removing view {Title} with id {ViewId}", document.Title, document.Id);
        }
    }
}
