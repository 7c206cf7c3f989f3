/*
 * Create, read, update and delete for retention policies; every route except the public resource
 * description needs Project permission. A policy pairs a retention time with an optional signal
 * expression that selects which events it removes. Incoming expressions are parsed, and each
 * signal they reference must exist and must not be personal. A new policy gets a newly allocated
 * RetentionPolicyBookmark id. Creation, update and removal are audited, and an update records the
 * documents from before and after the change.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Retention;
using Seq.Api.Model.Root;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;
using Seq.Data;
using Seq.Data.Retention;
using Seq.Data.Security;
using Seq.Data.Signals;
using Seq.Server.Features.Audit;
using Seq.Server.Web.Api.Shared;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api
{
    [Route("api/retentionpolicies")]
    class RetentionPoliciesController : EntityResourceController<RetentionPolicyEntity, RetentionPolicy>
    {
        [HttpGet, Route(""), Demand(Permission.Project)]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpPost, Route(""), Demand(Permission.Project)]
        public IActionResult Create()
        {
            return CreateEntity();
        }

        [HttpGet, Route("{id}"), Demand(Permission.Project)]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpPut, Route("{id}"), Demand(Permission.Project)]
        public IActionResult Update(string id)
        {
            return UpdateEntity(id);
        }

        [HttpDelete, Route("{id}"), Demand(Permission.Project)]
        public IActionResult Remove(string id)
        {
            return RemoveEntity(id);
        }

        [HttpGet, Route("template"), Demand(Permission.Project)]
        public IActionResult GetTemplate()
        {
            return GetTemplateEntity();
        }

        [HttpGet, Route("resources"), Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override RetentionPolicyEntity MakeTemplate()
        {
            // The template proposes a 30-day retention time and sets no signal expression.
            return new RetentionPolicyEntity()
            {
                RetentionTime = TimeSpan.FromDays(30)
            };
        }

        protected override RetentionPolicyEntity ToEntity(RetentionPolicy document)
        {
            var entity = base.ToEntity(document);

            entity.RetentionTime = document.RetentionTime;
            entity.RemovedSignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.RemovedSignalExpression);

            return entity;
        }

        protected override void ToExistingDocument(RetentionPolicyEntity entity, RetentionPolicy document)
        {
            // Clients that accept only API versions below 5 are refused with 501 before anything
            // is validated or changed.
            if (AcceptedApiVersion < 5)
                throw new BadRequestException("The retention policy API is more recent than the version supported by your client.",
                    HttpStatusCode.NotImplemented);
            // The single-signal form is rejected: a policy must use a signal expression instead.
            if (!string.IsNullOrWhiteSpace(entity.SignalId))
                throw new BadRequestException("Retention policies must specify signal expressions instead of individual signal ids.",
                    HttpStatusCode.BadRequest);

            var removedSignalExpression = SignalsController.MapToSignalExpressionOrNull(entity.RemovedSignalExpression);
            
            // When no expression is given the loop runs over an empty array, so a policy without
            // an expression skips signal validation.
            foreach (var signalId in removedSignalExpression?.ReferencedSignalIds ?? Array.Empty<string>())
            {
                // Each referenced signal must load from the document session, otherwise the
                // request fails with 400 and names the missing id.
                if (!DocumentSession.TryLoad<Signal>(signalId, out var referencedSignal))
                    throw new BadRequestException("The referenced signal `" + signalId + "` does not exist.", HttpStatusCode.BadRequest);

                // A personal signal belongs to one user, so it cannot be used to select events for
                // a retention policy.
                if (referencedSignal.IsPersonal())
                    throw new BadRequestException("The referenced signal '" + referencedSignal.Title + "' is a personal signal, and so cannot be used for a retention policy.", HttpStatusCode.BadRequest);
            }

            // Assignment happens only after every check has passed, so a rejected request leaves
            // the document as it was.
            document.RemovedSignalExpression = removedSignalExpression;
            document.RetentionTime = entity.RetentionTime;
        }

        protected override RetentionPolicy ToNewDocument(RetentionPolicyEntity entity)
        {
            // Each new policy gets its own bookmark id. The retention time is passed to the
            // constructor and then set again by ToExistingDocument.
            var retentionPolicyBookmarkId = DocumentSession.NewId<RetentionPolicyBookmark>();
            var document = new RetentionPolicy(entity.RetentionTime, retentionPolicyBookmarkId);
            ToExistingDocument(entity, document);
            return document;
        }

        /// <summary>
        /// Turns on the three audit hooks below for create, update and remove.
        /// </summary>
        protected override bool CanAuditEntity => true;

        protected override AuditOperation BeginAuditCreate(RetentionPolicy document)
        {
            // Records the new document under Entity, with a message carrying the retention time
            // and the policy id.
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "RetentionPolicy",
                "Create",
                add => add("Entity", document, true),
                "Creating retention policy at {RetentionTime} with id {RetentionPolicyId}",
                document.RetentionTime, document.Id);
        }

        protected override AuditOperation BeginAuditUpdate(RetentionPolicy before, RetentionPolicy after)
        {
            // Both versions of the document are recorded, so the audit entry shows what the update
            // changed.
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "RetentionPolicy",
                "Update",
                add =>
                {
                    add("EntityBefore", before, true);
                    add("EntityAfter", after, true);
                },
                "Updating retention policy with id {RetentionPolicyId}",
                before.Id);
        }

        protected override AuditOperation BeginAuditRemove(RetentionPolicy document)
        {
            // Records the removed document, with a message carrying its retention time and id.
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "RetentionPolicy",
                "Remove",
                add => add("Entity", document, true),
                "Removing retention policy at {RetentionTime} with id {RetentionPolicyId}",
                document.RetentionTime, document.Id);
        }
    }
}
