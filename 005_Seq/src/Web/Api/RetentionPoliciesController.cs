/*
 * Manages retention policies, each holding a retention time, an optional data source and an
 * optional signal expression. Every endpoint except the resource description requires the Project
 * permission. Creation and update both pass through ToExistingDocument, which checks the API
 * version, the referenced signals and the data source before writing any field. Each create,
 * update and remove is recorded through the audit overrides.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Api;
using Seq.Api.Model;
using Seq.Api.Model.Retention;
using Seq.Api.Model.Shared;
using Seq.Data;
using Seq.Data.Retention;
using Seq.Data.Security;
using Seq.Web.Security;
using Seq.Data.Signals;
using Seq.Features.Audit;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace Seq.Web.Api
{
    [Route("api/retentionpolicies")]
    class RetentionPoliciesController : EntityResourceController<RetentionPolicyEntity, RetentionPolicy>
    {
        [HttpGet]
        [Route("")]
        [Demand(Permission.Project)]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpPost]
        [Route("")]
        [Demand(Permission.Project)]
        public Task<IActionResult> Create()
        {
            return CreateEntityAsync();
        }

        [HttpGet]
        [Route("{id}")]
        [Demand(Permission.Project)]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpPut]
        [Route("{id}")]
        [Demand(Permission.Project)]
        public Task<IActionResult> Update(string id)
        {
            return UpdateEntityAsync(id);
        }

        [HttpDelete]
        [Route("{id}")]
        [Demand(Permission.Project)]
        public IActionResult Remove(string id)
        {
            return RemoveEntity(id);
        }

        [HttpGet]
        [Route("template")]
        [Demand(Permission.Project)]
        public IActionResult GetTemplate()
        {
            return GetTemplateEntity();
        }

        protected override RetentionPolicyEntity MakeTemplate()
        {
            // New policies are offered with a thirty-day retention time.
            return new()
            {
                RetentionTime = TimeSpan.FromDays(30)
            };
        }

        [HttpGet]
        [Route("resources")]
        [Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override RetentionPolicyEntity ToEntity(RetentionPolicy document)
        {
            var entity = base.ToEntity(document);
            entity.RetentionTime = document.RetentionTime;
            // Maps the stored signal expression to its API part, or null when none is set.
            entity.RemovedSignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.RemovedSignalExpression);
            // The two DataSource enums are converted by cast, which in C# maps by underlying
            // numeric value, so their members must stay aligned in both directions.
            entity.DataSource = (Seq.Api.Model.Shared.DataSource?)document.DataSource;
            return entity;
        }

        protected override void ToExistingDocument(RetentionPolicyEntity entity, RetentionPolicy document)
        {
            // Clients accepting an API version below 5 are refused with 501 on both create and
            // update, since both paths reach this method.
            if (AcceptedApiVersion < 5)
                throw new BadRequestException("The retention policy API is more recent than the version supported by your client.", HttpStatusCode.NotImplemented);

            if (!string.IsNullOrWhiteSpace(entity.SignalId))
                throw new BadRequestException("Retention policies must specify signal expressions instead of individual signal ids.", HttpStatusCode.BadRequest);
            
            var removedSignalExpression = SignalsController.MapToSignalExpressionOrNull(entity.RemovedSignalExpression);
            
            // A null expression yields an empty list, so policies without an expression skip this
            // loop. Each referenced signal must exist and must not be personal, or the request
            // fails with 400.
            foreach (var signalId in removedSignalExpression?.ReferencedSignalIds ?? Array.Empty<string>())
            {
                if (!DocumentSession.TryLoad<Signal>(signalId, out var signal))
                    throw new BadRequestException("The referenced signal `" + signalId + "` does not exist.",
                        HttpStatusCode.BadRequest);

                if (signal.IsPersonal())
                    throw new BadRequestException(
                        "The referenced signal '" + signal.Title +
                        "' is a personal signal, and so cannot be used for a retention policy.",
                        HttpStatusCode.BadRequest);
            }

            // A null DataSource also fails this test, so an expression needs DataSource set
            // explicitly to Stream.
            if (removedSignalExpression != null && entity.DataSource != DataSource.Stream)
                throw new BadRequestException("Signal expressions can only be specified for retention policies deleting from `stream`.", HttpStatusCode.BadRequest);
            
            // Fields are only written after all validation, so a rejected update leaves the
            // document unchanged.
            document.RemovedSignalExpression = removedSignalExpression;
            document.RetentionTime = entity.RetentionTime;
            document.DataSource = (Seq.Data.Shared.DataSource?)entity.DataSource;
        }

        protected override RetentionPolicy ToNewDocument(RetentionPolicyEntity entity)
        {
            // A fresh bookmark id is allocated for each policy and passed to the constructor with
            // the retention time; ToExistingDocument then validates and writes the remaining
            // fields.
            var bookmarkId = DocumentSession.NewId<RetentionPolicyBookmark>();
            var document = new RetentionPolicy(entity.RetentionTime, bookmarkId);

            ToExistingDocument(entity, document);
            return document;
        }

        /// <summary>
        /// Returning true opts this controller into auditing, with the three BeginAudit overrides
        /// supplying the records.
        /// </summary>
        protected override bool CanAuditEntity => true;
        
        protected override AuditOperation BeginAuditCreate(RetentionPolicy document)
        {
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "RetentionPolicy",
                "Create",
                add => add("Entity", document, true), "Creating retention policy at {RetentionTime} with id {RetentionPolicyId}", document.RetentionTime, document.Id);
        }

        protected override AuditOperation BeginAuditUpdate(RetentionPolicy before, RetentionPolicy after)
        {
            // Updates record both the previous and the new policy, so the audit entry shows the
            // change.
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "RetentionPolicy",
                "Update",
                add =>
                {
                    add("EntityBefore", before, true);
                    add("EntityAfter", after, true);
                }, "Updating retention policy with id {RetentionPolicyId}", before.Id);
        }

        protected override AuditOperation BeginAuditRemove(RetentionPolicy document)
        {
            return AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "RetentionPolicy",
                "Remove",
                add => add("Entity", document, true), "Removing retention policy at {RetentionTime} with id {RetentionPolicyId}", document.RetentionTime, document.Id);
        }
    }
}
