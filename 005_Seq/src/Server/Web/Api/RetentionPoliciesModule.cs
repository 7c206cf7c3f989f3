/*
 * Maps retention policy documents to and from API entities. The retention time is copied as-is,
 * and the removed-signal expression is converted through SignalsModule's helpers in both
 * directions. Writes are rejected for clients that negotiated an API version below 5, and for
 * entities that name a single signal id.
 */
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Retention;
using Seq.Server.Data.Documents.Retention;

namespace Seq.Server.Web.Api
{
    class RetentionPoliciesModule : EntityResourceModule<RetentionPolicyEntity, RetentionPolicy>
    {
        protected override RetentionPolicyEntity ToEntity(RetentionPolicy document)
        {
            var entity = base.ToEntity(document);
            entity.RetentionTime = document.RetentionTime;

            entity.RemovedSignalExpression = SignalsModule.MapToSignalExpressionPartOrNull(document.RemovedSignalExpression);
            return entity;
        }

        protected override void ToExistingDocument(RetentionPolicyEntity entity, RetentionPolicy document)
        {
            // Older clients get 501 Not Implemented instead of the default 400, through the status
            // argument.
            if (AcceptedApiVersion < 5)
                throw new BadRequestException("The retention policy API is more recent than the version supported by your client.",
                    HttpStatusCode.NotImplemented);

            if (!string.IsNullOrWhiteSpace(entity.SignalId))
                throw new BadRequestException("Retention policies must specify signal expressions instead of individual signal ids.");

            base.ToExistingDocument(entity, document);

            document.RetentionTime = entity.RetentionTime;
            // An absent expression maps to null in both directions through the "OrNull" helpers.
            document.RemovedSignalExpression = SignalsModule.MapToSignalExpressionOrNull(entity.RemovedSignalExpression);
        }
    }
}
