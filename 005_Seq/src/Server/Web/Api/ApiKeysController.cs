/*
 * Serves the HTTP API for API keys: listing, creating, reading, updating and removing keys, plus
 * per-key ingestion rate metrics. It builds on EntityResourceController and overrides its hooks
 * for mapping, validation, auditing and post-change cache upkeep. Principals without `Project`
 * permission may only see or change keys whose OwnerId equals their OnBehalfOfUserId. Create runs
 * its duplicate-token check and store under one process-wide lock. Clients below API version 8 see
 * input settings mirrored into ExtensionData, and their writes are read back from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Seq.Api.Model;
using Seq.Api.Model.Diagnostics;
using Seq.Api.Model.Inputs;
using Seq.Api.Model.LogEvents;
using Seq.Api.Model.Shared;
using Seq.Data.Inputs;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Engine.Diagnostics.Counters;
using Seq.Metastore;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Inputs;
using Seq.Server.Web.Api.Shared;
using Seq.Server.Web.Security;
#pragma warning disable 1591

namespace Seq.Server.Web.Api;

[Route("api/apikeys")]
internal class ApiKeysController : EntityResourceController<ApiKeyEntity, ApiKey>
{
    /// <summary>
    /// Static, so it is shared by every controller instance; a count of 1 means only one Create
    /// request in this process can be between its duplicate-token scan and its Store at any time.
    /// </summary>
    static readonly SemaphoreSlim _tokenAllocationLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Lazy, so the cache is only resolved when a metrics lookup or a post-update or post-remove
    /// sync first needs it.
    /// </summary>
    readonly Lazy<InputApiKeyCache> _inputApiKeys;

    public ApiKeysController(Lazy<InputApiKeyCache> inputApiKeys)
    {
        _inputApiKeys = inputApiKeys;
    }

    [HttpGet, Route("")]
    [Demand(Permission.Read, Verify="Only `Project` principals can view all keys; others can only request and view keys that they own.")]
    public IActionResult GetMany([FromQuery] string? ownerId)
    {
        var shared = DefaultedBoolQuery("shared");
        
        // The owner id is replaced by whatever RequireId<User> returns, so later comparisons use
        // that value rather than the raw query string.
        if (ownerId != null)
            ownerId = RequireId<User>(ownerId)!;

        if (shared && ownerId != null)
            return BadRequest("When listing API keys, `shared` cannot be specified in conjunction with an `ownerId`.");
        
        // A non-`Project` caller passes only when ownerId equals their own user id and `shared` is
        // false; for example, a caller with user id U asking with no ownerId is refused, because
        // an unfiltered listing would include other users' keys.
        if (!CurrentPrincipalHasPermission(Permission.Project) &&
            // Must deny both "personal" and "shared"
            (CurrentPrincipal.OnBehalfOfUserId != ownerId || shared))
        {
            throw new BadRequestException(
                "Only the current user's items may be retrieved.",
                HttpStatusCode.Forbidden);
        }

        // With neither filter every key is returned; with ownerId only keys with that owner; with
        // `shared` only keys whose OwnerId is null.
        var all = Items()
            .Where(apiKey => (shared || ownerId != null) ?
                ownerId != null && apiKey.OwnerId == ownerId || shared && apiKey.OwnerId == null :
                true)
            .Select(ToEntity);
        
        return Json(all.ToArray());
    }

    [HttpPost, Route("")]
    [Demand(Permission.Write, Verify="A principal can only set the owner of a key to themselves. Only `Project` principals can create keys without an owner. Principals can only delegate permissions to a key that they themselves hold.")]
    public async Task<IActionResult> Create()
    {
        string token;
        // ToExistingDocument below validates the title and owner, runs the privilege escalation
        // check and copies permissions and input settings; the document has no assigned Id yet at
        // this point.
        var entity = ReadBody<ApiKeyEntity>();
        var document = new ApiKey(entity.Title)
        {
            OwnerId = entity.OwnerId
        };
        ToExistingDocument(entity, document);

        // Only server-generated tokens are returned in the response, and only in this creation
        // response; a caller-supplied token is not echoed back.
        var echoToken = false;
        if (!string.IsNullOrWhiteSpace(entity.Token))
        {
            // Explicit tokens are allowed only for shared keys, i.e. those with no OwnerId.
            if (entity.OwnerId != null)
                return BadRequest("Tokens cannot be explicitly assigned to personal API keys.");

            // Validation runs on the trimmed token: at least 16 characters, each accepted by
            // char.IsLetterOrDigit, which also admits non-ASCII letters and digits.
            token = entity.Token.Trim();
            if (token.Length < 16)
                return BadRequest("A token of at least 16 characters is required.");
            if (!token.All(char.IsLetterOrDigit))
            {
                throw new BadRequestException(
                    "API key tokens can contain only letters and numbers.",
                    HttpStatusCode.BadRequest);
            }
        }
        else
        {
            token = ApiKey.GenerateToken();
            echoToken = true;
        }
        
        // Held across the scan and the Store so that two concurrent requests carrying the same
        // token cannot both see no collision.
        await _tokenAllocationLock.WaitAsync();
        try
        {
            // Every stored key is loaded and tested with MatchesToken, so this check grows
            // linearly with the number of keys.
            var collidingDocument = DocumentSession
                .LoadAll<ApiKey>()
                .FirstOrDefault(k => k.MatchesToken(token));

            if (collidingDocument != null)
            {
                Log.Warning("An attempt was made to create an API key with a duplicate token");
                return Error(HttpStatusCode.Conflict, "The specified token is already in use.");
            }
        
            document.SetSecureToken(token);
            document.Id = DocumentSession.NewId<ApiKey>();
            
            // With auditing off, AuditOperation.None stands in, so the Fail and Complete calls
            // below need no separate branch.
            var operation = IsAuditingEnabled ? BeginAuditCreate(document) : AuditOperation.None;
            try
            {
                DocumentSession.Store(document);
            }
            catch (Exception exc)
            {
                // The failure is recorded on the audit operation and rethrown; the finally block
                // still releases the lock.
                operation.Fail(exc,"API key creation failed");
                throw;
            }

            operation.Complete("API key created");
        }
        finally
        {
            _tokenAllocationLock.Release();
        }

        // The response is built after the lock is released; the Location header comes from the
        // entity's Self link.
        var entityOut = ToEntity(document);
        if (echoToken) entityOut.Token = token;

        return Json(entityOut)
            .SetStatusCode((int)HttpStatusCode.Created)
            .SetHeader("Location", entityOut.Links["Self"].GetUri());
    }
    
    [HttpGet, Route("{id}")]
    [Demand(Permission.Read, Verify="Only `Project` principals can view all keys; others can only request and view keys that they own.")]
    public IActionResult GetSingle(string id)
    {
        if (!LoadSingle(id, out var apiKey))
            return NotFound();

        // Same ownership rule as GetMany: `Project` principals may read any key, others only keys
        // they own.
        if (!CurrentPrincipalHasPermission(Permission.Project) &&
            CurrentPrincipal.OnBehalfOfUserId != apiKey.OwnerId)
        {
            throw new BadRequestException(
                "Only the current user's items may be retrieved.",
                HttpStatusCode.Forbidden);
        }
        
        var resource = ToEntity(apiKey);
        return Json(resource);
    }

    [HttpPut, Route("{id}")]
    [Demand(Permission.Write, Verify="A principal can only set the owner of a key to themselves. Only `Project` principals can create keys without an owner. Principals can only delegate permissions to a key that they themselves hold.")]
    public IActionResult Update(string id)
    {
        return UpdateEntity(id);
    }

    [HttpDelete, Route("{id}")]
    [Demand(Permission.Write, Verify="Only `Project` principals can remove any key; others can only remove keys that they own.")]
    public IActionResult Remove(string id)
    {
        // The ownership and default-key rules for removal live in OnRemoving below.
        return RemoveEntity(id);
    }

    [HttpGet, Route("template")]
    [Demand(Permission.Read)]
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

    [HttpGet, Route("metrics/{measurement}")]
    [Demand(Permission.Project)]
    public IActionResult GetAllMetrics(string measurement)
    {
        // The measurement name is checked against the empty InputMetrics.None before any keys are
        // read, so an unknown name yields 404 at once; the null-forgiving operator further down
        // relies on this.
        if (MeasurementToRateCounter(InputMetrics.None, measurement) == null) 
            return NotFound();
    
        // Note: the implicit key is included here.
        var all = Items()
            .Select(apiKey =>
            {
                InputMetrics inputMetrics;
                // The default key always takes its metrics from the cache's default entry; other
                // keys use their cache entry if one exists, else an empty stub so every key still
                // appears in the result.
                if (apiKey.IsDefault)
                    inputMetrics = _inputApiKeys.Value.GetDefault(LazyDocumentSession).GetMetrics();
                else if (_inputApiKeys.Value.TryFind(apiKey, out var inputApiKey))
                    inputMetrics = inputApiKey.GetMetrics();
                else
                    // Create a stub element since we know there is a key (for its name) in the metastore.
                    inputMetrics = InputMetrics.Empty();

                // Each key's last-day histogram is regrouped into 20-minute intervals before
                // conversion.
                var interval = TimeSpan.FromMinutes(20);
                var counter = MeasurementToRateCounter(inputMetrics, measurement)!;
                // The resulting dictionary is keyed by API key Id.
                return KeyValuePair.Create(apiKey.Id, counter.GetLastDayHistogram().ToMeasurementInterval(interval).ToApiType());
            })
            .ToDictionary();

        return Json(all);
    }
    
    [HttpGet, Route("{id}/metrics/{measurement}")]
    [Demand(Permission.Read, Verify="Only `Project` principals can view metrics for all keys; others can only request and view metrics for keys that they own.")]
    public IActionResult GetMetric(string id, string measurement)
    {
        if (!LoadSingle(id, out var apiKey))
            return NotFound();

        // Same owner-or-`Project` rule as GetSingle, applied before any metric lookup.
        if (!CurrentPrincipalHasPermission(Permission.Project) &&
            CurrentPrincipal.OnBehalfOfUserId != apiKey.OwnerId)
        {
            throw new BadRequestException(
                "Only the current user's items may be retrieved.",
                HttpStatusCode.Forbidden);
        }

        InputMetrics inputMetrics;
        if (apiKey.IsDefault)
            inputMetrics = _inputApiKeys.Value.GetDefault(LazyDocumentSession).GetMetrics();
        else if (_inputApiKeys.Value.TryFind(apiKey, out var inputApiKey))
            inputMetrics = inputApiKey.GetMetrics();
        else
            // Create a stub element since we know there is a key (for its name) in the metastore.
            inputMetrics = InputMetrics.Empty();
        
        // Unlike GetAllMetrics, an unknown measurement here is reported only after the key is
        // loaded and the caller is authorized, and the histogram is returned without regrouping.
        var counter = MeasurementToRateCounter(inputMetrics, measurement) 
            ?? throw new BadRequestException($"The metric name {measurement} was not recognized.", HttpStatusCode.NotFound);
        return Json(counter.GetLastDayHistogram().ToApiType());
    }
    
    protected override ApiKeyEntity MakeTemplate()
    {
        // The template carries Ingest as its starting permission and, for non-`Project` callers,
        // their own user id as owner, which matches what ToExistingDocument will accept from them.
        var result = base.MakeTemplate();
        // For system administrators, the API key is shared by default by setting
        // no value of ownerId; for non-Project managers, we must set the owner.
        if (!CurrentPrincipalHasPermission(Permission.Project))
            result.OwnerId = CurrentPrincipal.OnBehalfOfUserId;
        
        result.AssignedPermissions.Add(Seq.Api.Model.Security.Permission.Ingest);
        
        result.InputMetrics = null; // We don't create a metrics element in the template.
        return result;
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var result = base.DescribeResourceGroup();
        
        // Replace Items link
        result.Links.Remove("Items");
        // The Items link is swapped for one that advertises the ownerId and shared query
        // parameters GetMany understands.
        result.Links.Add("Items", Qualify("{?ownerId,shared}"));
        
        // Add extra links
        result.Links.Add("Metric", Qualify("/{id}/metrics/{measurement}"));
        result.Links.Add("Metrics", Qualify("/metrics/{measurement}"));

        return result;
    }
    
    protected override ApiKeyEntity ToEntity(ApiKey document)
    {
        var entity = base.ToEntity(document);

        entity.Title = document.Title;
        entity.TokenPrefix = document.TokenPrefix; // This won't change - Seq doesn't support re-keying.
        entity.AssignedPermissions = document.AssignedPermissions.ToApiPermissions();
        entity.InputSettings = document.InputSettings.ToEntity();
        
        InputApiKey? inputApiKey;
        // Other keys may have no cache entry, in which case inputApiKey stays null and
        // InputMetrics.None is reported instead.
        if (document.IsDefault)
        {
            // The default API key represents the auth key that is always available.
            // Therefore, we ensure that its access metrics are always available in the resource.
            inputApiKey = _inputApiKeys.Value.GetDefault(LazyDocumentSession);
        }
        else
        {
            _inputApiKeys.Value.TryFind(document, out inputApiKey);
        }
        entity.InputMetrics = (inputApiKey?.GetMetrics() ?? InputMetrics.None).ToApiType();
        
        entity.IsDefault = document.IsDefault;
        entity.OwnerId = document.OwnerId;

        // New options added.
        if (AcceptedApiVersion < 8)
        {
            var inputSettings = entity.InputSettings;
            entity.ExtensionData = new Dictionary<string, JToken>
            {
                { "MinimumLevel", inputSettings.MinimumLevel.HasValue ? JToken.FromObject(inputSettings.MinimumLevel.ToString()!) : JValue.CreateNull() },
                { "AppliedProperties", JToken.FromObject(inputSettings.AppliedProperties) },
                { "UseServerTimestamps", JToken.FromObject(inputSettings.UseServerTimestamps) },
                { "InputFilter", inputSettings.Filter == null ? JValue.CreateNull() : JToken.FromObject(inputSettings.Filter) },
            };
        }
        
        return entity;
    }

    protected override void ToExistingDocument(ApiKeyEntity entity, ApiKey document)
    {
        // The title is checked before any ownership or permission logic runs.
        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A title must be supplied for the API key.", HttpStatusCode.BadRequest);
     
        // These aren't FKs in the document database schema so do them here.
        if (entity.OwnerId != null)
            RequireId<User>(entity.OwnerId);
        
        // The escalation point depends on whether the document already has an Id, so Create and
        // Update share this method; all document mutations happen inside the callback.
        InvokeWithPrivilegeEscalationCheck(
            document.Id == null ? EscalationPoint.Create : EscalationPoint.Update,
            document,
            () =>
            {
                // Ownership checks
                if (CurrentPrincipalHasPermission(Permission.Project))
                {
                    // A `Project` principal may only send a null owner (shared) or their own id;
                    // for example, admin A editing a key owned by B must send null or A, never B.
                    if (entity.OwnerId != null && entity.OwnerId != CurrentPrincipal.OnBehalfOfUserId)
                    {
                        throw new BadRequestException(
                            "`Project` principals can only modify personal API keys by taking ownership or making the key shared.",
                            HttpStatusCode.BadRequest);
                    }

                    if (entity.OwnerId != document.OwnerId)
                    {
                        if (entity.OwnerId != null && entity.OwnerId != CurrentPrincipal.OnBehalfOfUserId)
                        {
                            throw new BadRequestException(
                                "`Project` principals can only remove ownership from an API key, or assign ownership to themselves.",
                                HttpStatusCode.BadRequest);
                        }

                        // Ownership is copied only when it actually changes.
                        document.OwnerId = entity.OwnerId;
                    }
                }
                else if (CurrentPrincipal.OnBehalfOfUserId != document.OwnerId ||
                         document.OwnerId != entity.OwnerId)
                {
                    throw new BadRequestException(
                        "Only the current user's items may be modified.",
                        HttpStatusCode.Forbidden);
                }

                document.Title = entity.Title;

                // Permissions are replaced wholesale, not merged, so omitting one in the request
                // removes it.
                document.AssignedPermissions.Clear();
                foreach (var permission in entity.AssignedPermissions)
                {
                    var p = permission.ToDataPermission();
                    document.AssignedPermissions.Add(p);
                }

                // A request without InputSettings resets them to a fresh default InputSettings.
                document.InputSettings = entity.InputSettings?.ToDocument() ?? new InputSettings();
                
                // Legacy fields are applied after the new-format settings, so for old clients they
                // take precedence.
                if (AcceptedApiVersion < 8 && entity.ExtensionData != null)
                    TrySetLegacyInputSettings(document, entity.ExtensionData);
            });
    }

    void TrySetLegacyInputSettings(ApiKey document, Dictionary<string, JToken> entityExtensionData)
    {
        var updated = false;
        
        // Each legacy field is applied only when present with the expected JSON type; missing or
        // mistyped values are skipped without error.
        if (entityExtensionData.TryGetValue("MinimumLevel", out var minimumLevelToken) &&
            minimumLevelToken != null && minimumLevelToken.Type == JTokenType.String &&
            Enum.TryParse<LogEventLevel>(minimumLevelToken.Value<string>(), out var minimumLevel))
        {
            updated = true;
            document.InputSettings.MinimumLevel = minimumLevel;
        }
        
        if (entityExtensionData.TryGetValue("InputFilter", out var filterToken))
        {
            // Any object here counts as an update, but the filter is replaced only when its
            // "Filter" property is a non-blank string; the whole object is then deserialized as a
            // DescriptiveFilterPart.
            if (filterToken is JObject filterObject)
            {
                updated = true;
                if (filterObject.TryGetValue("Filter", out var filterProperty) &&
                    filterProperty.Type == JTokenType.String &&
                    !string.IsNullOrWhiteSpace(filterProperty.Value<string>()))
                {
                    document.InputSettings.Filter = filterToken.ToObject<DescriptiveFilterPart>().ToDocument();                    
                }
            }
        }

        if (entityExtensionData.TryGetValue("AppliedProperties", out var propertiesToken) &&
            propertiesToken != null && propertiesToken.Type == JTokenType.Array)
        {
            updated = true;
            // The applied property list is replaced, not appended to.
            document.InputSettings.AppliedProperties = propertiesToken
                .ToObject<EventPropertyPart[]>()
                .Select(p => new EventProperty(p.Name) { Value = p.Value })
                .ToList();
        }
        
        if (entityExtensionData.TryGetValue("UseServerTimestamps", out var useServerTimestampsToken) &&
            useServerTimestampsToken != null && useServerTimestampsToken.Type == JTokenType.Boolean)
        {
            updated = true;
            document.InputSettings.UseServerTimestamps = useServerTimestampsToken.Value<bool>();
        }

        // At most one warning is logged per call, and only if some legacy field was applied.
        if (updated)
        {
            Log.Warning("Using legacy API version compatibility to create or update API key {ApiKeyTitle}; this will be removed in a future release", document.Title);
        }
    }

    protected override void OnRemoving(ApiKey document)
    {
        if (!CurrentPrincipalHasPermission(Permission.Project) &&
            CurrentPrincipal.OnBehalfOfUserId != document.OwnerId)
        {
            throw new BadRequestException(
                "Only the current user's items may be removed.",
                HttpStatusCode.Forbidden);
        }
        
        // The default key is identified by this fixed Id.
        if (document.Id == "apikey-default")
        {
            throw new BadRequestException(
                "The default API key cannot be removed. To disallow its use, require an API key when ingesting events.",
                HttpStatusCode.BadRequest);           
        }        
        
        // The empty callback means this call exists only to run the escalation check for removal.
        InvokeWithPrivilegeEscalationCheck(EscalationPoint.Remove, document, () => {});
    }

    protected override void OnUpdated(ApiKey document)
    {
        // The input key cache is brought in line with the updated document, and any cached
        // permissions for this key's Id are dropped.
        base.OnUpdated(document);
        _inputApiKeys.Value.Update(document);
        PermissionsCache.Clear(document.Id);
    }
    
    protected override void OnRemoved(ApiKey document)
    {
        base.OnRemoved(document);
        // Mirrors OnUpdated: the key leaves the input key cache and its cached permissions are
        // dropped.
        _inputApiKeys.Value.Remove(document);
        PermissionsCache.Clear(document.Id);
    }

    protected override bool CanAuditEntity => true;
    protected override string AuditEntityName => "API key";

    protected override AuditOperation BeginAuditCreate(ApiKey document)
    {
        // The full document is attached as the Entity property of the audit event.
        return AuditOperation.Begin(
            AuditLog, CurrentPrincipal,
            nameof(ApiKey), "Create",
            add => add("Entity", document, true),
            "Creating API key {Title} with id {ApiKeyId} for owner {OwnerId} and assigned permissions {RoleIds}",
            document.Title, document.Id, document.OwnerId, document.AssignedPermissions);
    }

    protected override AuditOperation BeginAuditUpdate(ApiKey before, ApiKey after)
    {
        // Both the before and after documents are attached, so the audit record shows the change.
        return AuditOperation.Begin(
            AuditLog, CurrentPrincipal,
            nameof(ApiKey), "Update",
            add =>
            {
                add("EntityBefore", before, true);
                add("EntityAfter", after, true);
            },
            "Updating API key with id {ApiKeyId}",
            before.Id);
    }

    protected override AuditOperation BeginAuditRemove(ApiKey document)
    {
        return AuditOperation.Begin(
            AuditLog, CurrentPrincipal,
            nameof(ApiKey), "Remove",
            add => add("Entity", document, true),
            "Removing API key {Title} with id {ApiKeyId}",
            document.Title, document.Id);
    }
    
    static RateCounter? MeasurementToRateCounter(InputMetrics inputMetrics, string measurement)
    {
        // Matching is case-insensitive, e.g. "Input.IngestedBytes" selects IngestedBytes; a null
        // or unrecognized name returns null, which callers turn into 404.
        return measurement?.ToLowerInvariant() switch
        {
            "input.arrivedevents" => inputMetrics.ArrivedEvents,
            "input.ingestedevents" => inputMetrics.IngestedEvents,
            "input.ingestedbytes" => inputMetrics.IngestedBytes,
            "input.invalidpayloads" => inputMetrics.InvalidPayloads,
            _ => null
        };
    }
}
#pragma warning restore 1591
