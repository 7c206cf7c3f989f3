/*
 * Exposes API keys as a REST resource by translating between stored ApiKey documents and
 * ApiKeyEntity wire objects through the EntityResourceModule overrides. Reading a key also
 * attaches its live ingestion rates, taken from the shared InputApiKeyCache. Updates and removals
 * are passed to that cache after the base class has applied them, so the cache follows the stored
 * keys. Creation validates the token and then reuses the same copying path as updates. Only
 * administrators pass the authorization check.
 */
using System;
using System.Linq;
using Nancy;
using Seq.Api.Model.Inputs;
using Seq.Server.Data.Documents.Inputs;
using Seq.Server.Features.Inputs;
using Seq.Server.Web.Api.Shared;

namespace Seq.Server.Web.Api
{
    class ApiKeysModule : EntityResourceModule<ApiKeyEntity, ApiKey>
    {
        readonly Lazy<InputApiKeyCache> _inputApiKeys;

        public ApiKeysModule(Lazy<InputApiKeyCache> inputApiKeys)
        {
            _inputApiKeys = inputApiKeys;
        }

        protected override ApiKeyEntity ToEntity(ApiKey document)
        {
            var entity = base.ToEntity(document);
            if (document.MinimumLevel != null)
                entity.MinimumLevel = (Seq.Api.Model.LogEvents.LogEventLevel)document.MinimumLevel.Value;
            entity.Title = document.Title;
            entity.Token = document.Token;
            entity.CanActAsPrincipal = document.CanActAsPrincipal;
            entity.UseServerTimestamps = document.UseServerTimestamps;
            entity.AppliedProperties = document.AppliedProperties.Select(p => new InputAppliedPropertyPart { Name = p.Name, Value = p.Value }).ToList();
            if (document.InputFilter != null)
                entity.InputFilter = document.InputFilter.ToEntity();

            // The default key's rates come from GetDefault and any other key's from GetOrAdd on
            // the same cache, so reading a key for the wire also involves the cache.
            var key = document.IsDefault ? _inputApiKeys.Value.GetDefault() : _inputApiKeys.Value.GetOrAdd(document);
            entity.Metrics.InfluxPerMinute = key.Influx.RatePerMinute;
            entity.Metrics.ArrivalsPerMinute = key.Arrivals.RatePerMinute;
            entity.IsDefault = document.IsDefault;

            return entity;
        }

        protected override ApiKey ToNewDocument(ApiKeyEntity entity)
        {
            var document = new ApiKey(entity.Title);

            // A null or blank token leaves the new document's token as the constructor set it.
            // Otherwise the token is trimmed and must hold only letters or digits: ' abc123 '
            // becomes 'abc123', while 'abc-123' is rejected with 400.
            if (!string.IsNullOrWhiteSpace(entity.Token))
            {
                var token = entity.Token.Trim();
                if (!token.All(char.IsLetterOrDigit))
                    throw new BadRequestException("API key tokens can contain only letters and numbers.", HttpStatusCode.BadRequest);

                document.Token = token;
            }

            // Creation goes through the same copying as edits, so the title check and field
            // copying apply to both.
            ToExistingDocument(entity, document);

            return document;
        }

        protected override void ToExistingDocument(ApiKeyEntity entity, ApiKey document)
        {
            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A title must be supplied for the API key.", HttpStatusCode.BadRequest);

            // A null level on the wire clears any minimum level on the stored key.
            if (entity.MinimumLevel == null)
                document.MinimumLevel = null;
            else
                document.MinimumLevel = (Serilog.Events.LogEventLevel)entity.MinimumLevel.Value;

            document.CanActAsPrincipal = entity.CanActAsPrincipal;
            document.Title = entity.Title;
            document.AppliedProperties = entity.AppliedProperties.Select(p => new InputAppliedProperty(p.Name) { Value = p.Value }).ToList();
            document.UseServerTimestamps = entity.UseServerTimestamps;

            // A filter whose text is blank is stored as no filter at all, not as an empty one.
            if (entity.InputFilter != null && !string.IsNullOrWhiteSpace(entity.InputFilter.Filter))
                document.InputFilter = entity.InputFilter.ToDocument();
            else
                document.InputFilter = null;
        }

        protected override void OnRemoving(ApiKey document)
        {
            // The built-in key, identified by ApiKey.DefaultApiKeyId, is guarded here before the
            // base removal runs.
            if (document.Id == ApiKey.DefaultApiKeyId)
                throw new BadRequestException("The default API key cannot be removed. To disallow its use, require an API key when ingesting events.", HttpStatusCode.BadRequest);
        }

        protected override void OnUpdated(ApiKey document)
        {
            // The base handling runs first, and only then does the cache receive the changed
            // document.
            base.OnUpdated(document);
            _inputApiKeys.Value.Update(document);
        }

        protected override void OnRemoved(ApiKey document)
        {
            base.OnRemoved(document);
            _inputApiKeys.Value.Remove(document);
        }

        protected override bool IsAuthorized()
        {
            return CurrentPrincipal.IsAdministrator;
        }
    }
}
