/*
 * Serves the HTTP API for API keys: listing, creating, reading, updating and removing them, plus a
 * template, a resource description and per-key ingestion metrics. The generic entity plumbing
 * comes from the base controller, and this class supplies the key-specific hooks:
 * document-to-entity mapping, ownership and permission rules, removal and update side effects, and
 * audit records. Ownership is the recurring rule: principals without `Project` permission may only
 * see or change keys whose `OwnerId` equals their `OnBehalfOfUserId`. Creation checks token
 * uniqueness and stores the key while holding a static semaphore. Metrics and post-update
 * refreshes go through the lazily resolved input key cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Serilog.Events;
using Seq.Api;
using Seq.Api.Model;
using Seq.Api.Model.Diagnostics;
using Seq.Api.Model.Inputs;
using Seq.Api.Model.Shared;
using Seq.Data.Inputs;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Engine.Diagnostics.Counters;
using Seq.Features.Audit;
using Seq.Features.Inputs;
using Seq.Metastore;
using Seq.Web.Security;
using Seq.Web.Api.Shared;
using Serilog;
using Newtonsoft.Json.Linq;

// ReSharper disable RouteTemplates.MethodMissingRouteParameters, RouteTemplates.RouteParameterConstraintNotResolved

namespace Seq.Web.Api;

[Route("api/" + "apikeys")]
class ApiKeysController : EntityResourceController<ApiKeyEntity, ApiKey>
{
    /// <summary>
    /// Resolved only when first used: by metrics, `ToEntity` and `OnUpdated`.
    /// </summary>
    readonly Lazy<InputApiKeyCache> _inputApiKeys;
    /// <summary>
    /// Used only by `OnUpdated`, to cancel workers running as a key whose permissions changed.
    /// </summary>
    readonly Lazy<Seq.Engine.Workers.WorkerPool> _workerPool;

    public ApiKeysController(
        Lazy<InputApiKeyCache> inputApiKeys,
        Lazy<Seq.Engine.Workers.WorkerPool> workerPool)
    {
        _inputApiKeys = inputApiKeys;
        _workerPool = workerPool;
    }

    // Tokens strictly must be unique, or lookup is underdefined
    static readonly SemaphoreSlim _tokenAllocationLock = new SemaphoreSlim(1, 1);

    // `ownerId` can be passed `null` to indicate that unowned API keys should be returned; if it's
    // omitted, all API keys may be returned.
    //
    // GET /api/apikeys?ownerId=...&shared=...
    [HttpGet]
    [Route("")]
    [Demand(Permission.Read, Verify = "Only `Project` principals can view all keys; others can only request and view keys that they own.")]
    public IActionResult GetMany([FromQuery]string? ownerId)
    {
        // Read through `DefaultedBoolQuery`; it only affects which unowned keys are listed.
        var shared = DefaultedBoolQuery("shared");
        // A supplied owner id is normalised and validated as a user id before any comparison with
        // the principal's id.
        if (ownerId != null)
            ownerId = RequireId<Seq.Data.Users.User>(ownerId);

        // The two filters select disjoint sets (owned vs. unowned), so asking for both is refused
        // rather than guessed at.
        if (shared && ownerId != null)
            return BadRequest("When listing API keys, `shared` cannot be specified in conjunction with an `ownerId`.");

        // Non-Project principals may only list their own keys: ownerId must equal their user id,
        // and shared is refused. A principal with no user id behind it is refused as well.
        if (!CurrentPrincipalHasPermission(Permission.Project) && (CurrentPrincipal.OnBehalfOfUserId == null || CurrentPrincipal.OnBehalfOfUserId != ownerId || shared))
        {
            // Thrown as an exception carrying 403, not returned, so it leaves the action
            // immediately.
            throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);
        }

        // Three cases reach this filter: ownerId set gives that owner's keys; shared=true gives
        // only keys with a null owner; neither gives every key, which the check above allows only
        // for `Project` principals. For example, ownerId="user-1", shared=false matches keys whose
        // `OwnerId` is "user-1".
        var apiKeys =
            from apiKey in Items()
            where
                (shared || ownerId != null) &&
                (ownerId != null && apiKey.OwnerId == ownerId || shared && apiKey.OwnerId == null)
                || (!shared && ownerId == null)
            select ToEntity(apiKey);

        // Materialised here so mapping and cache lookups in `ToEntity` run within the request.
        return Json(apiKeys.ToArray());
    }

    // `ownerId` should only be passed `null` or set to the calling user's `UserId` for this operation to complete successfully.
    //
    // POST /api/apikeys
    [HttpPost]
    [Route("")]
    [Demand(Permission.Write, Verify = "A principal can only set the owner of a key to themselves. Only `Project` principals can create keys without an owner. Principals can only delegate permissions to a key that they themselves hold.")]
    public async Task<IActionResult> Create()
    {
        // The body is mapped onto a fresh document, and that document is not stored until the
        // token checks pass.
        var entity = await ReadBodyAsync<ApiKeyEntity>();

        // The owner is copied before `ToExistingDocument` runs, so its ownership rules compare the
        // requested owner against itself; for a new key only the "is it me or nobody" test
        // matters. A blank title is rejected there.
        var document = new ApiKey(entity.Title!)
        {
            OwnerId = entity.OwnerId
        };

        // `document.Id` is still null here, so the escalation check runs as
        // `EscalationPoint.Create`.
        ToExistingDocument(entity, document);

        // Un-documented feature: any token specified in the document will be set
        // verbatim. An empty `Token` will be ignored when the API key is being
        // created, and a new token will be generated and returned instead.

        var echoToken = false;
        string? token;

        // Whitespace-only tokens count as absent and fall through to generation.
        if (!string.IsNullOrWhiteSpace(entity.Token))
        {
            // Only shared (unowned) keys may carry a caller-chosen token.
            if (entity.OwnerId != null)
                return BadRequest("Tokens cannot be explicitly assigned to personal API keys.");

            // Length is checked after trimming, so "  abc  " counts as 3 characters and is
            // refused.
            token = entity.Token!.Trim();
            if (token.Length < 16)
                return BadRequest("A token of at least 16 characters is required.");

            // Every character must satisfy `char.IsLetterOrDigit`; one space or hyphen inside the
            // token fails the request.
            if (!token.All(char.IsLetterOrDigit))
                throw new BadRequestException("API key tokens can contain only letters and numbers.", HttpStatusCode.BadRequest);
        }
        else
        {
            // Only generated tokens are echoed, because the mapped entity otherwise exposes just
            // the token prefix and the caller would have no other way to learn it.
            token = ApiKey.GenerateToken();
            echoToken = true;
        }

        // The static semaphore (count 1) spans the duplicate scan and the store, so two concurrent
        // creates with the same token cannot both pass the check. The finally block releases it on
        // every exit, including the 409 return and rethrown store failures.
        await _tokenAllocationLock.WaitAsync();
        try
        {
            // Every key is loaded and compared with `MatchesToken`, because tokens are held in
            // secured form and cannot be looked up directly.
            var existing = DocumentSession.LoadAll<ApiKey>().FirstOrDefault(k => k.MatchesToken(token!));
            if (existing != null)
            {
                Log.Warning("An attempt was made to create an API key with a duplicate token");
                return Error(HttpStatusCode.Conflict, "The specified token is already in use.");
            }

            // The token is set only after the duplicate check succeeds.
            document.SetSecureToken(token);

            // Needed to generate the browse URI when creating our response
            document.Id = DocumentSession.NewId<ApiKey>();

            // With auditing off, `AuditOperation.None` stands in, so the `Fail` and `Complete`
            // calls below need no separate branch.
            var audit = IsAuditingEnabled ? BeginAuditCreate(document) : AuditOperation.None;

            try
            {
                DocumentSession.Store(document);
            }
            catch (Exception ex)
            {
                // The failure is recorded in the audit log and then rethrown unchanged.
                audit.Fail(ex, "API key creation failed");
                throw;
            }

            audit.Complete("API key created");
        }
        finally
        {
            _tokenAllocationLock.Release();
        }

        // Mapping happens outside the lock; the token is attached to the response entity only, not
        // the stored document.
        var apiKeyPart = ToEntity(document);
        if (echoToken)
            apiKeyPart.Token = token;
        
        // The Location header depends on the id assigned before storing, through the entity's Self
        // link.
        return Json(apiKeyPart)
            .SetStatusCode(201)
            .SetHeader("Location", apiKeyPart.Links["Self"].GetUri());
    }

    // GET /api/apikeys/:id
    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.Read, Verify = "Only `Project` principals can view all keys; others can only request and view keys that they own.")]
    public IActionResult GetSingle(string id)
    {
        // A missing key gives 404 before any ownership check, so callers can tell absent ids from
        // forbidden ones.
        if (!LoadSingle(id, out var key))
            return NotFound();

        // Plain equality: a principal with no user id matches only keys that also have no owner.
        if (!CurrentPrincipalHasPermission(Permission.Project) && CurrentPrincipal.OnBehalfOfUserId != key.OwnerId)
        {
            throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);
        }

        var apiKey = ToEntity(key);

        return Json(apiKey);
    }

    // PUT /api/apikeys/:id
    [HttpPut]
    [Route("{id}")]
    [Demand(Permission.Write, Verify = "A principal can only set the owner of a key to themselves. Only `Project` principals can create keys without an owner. Principals can only delegate permissions to a key that they themselves hold.")]
    public Task<IActionResult> Update(string id)
    {
        // Key-specific rules for updates come from this class's overrides, such as
        // `ToExistingDocument` and `OnUpdated`.
        return UpdateEntityAsync(id);
    }

    // DELETE /api/apikeys/:id
    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.Write, Verify = "Only `Project` principals can remove any key; others can only remove keys that they own.")]
    public IActionResult Remove(string id)
    {
        // Ownership and default-key protection are enforced in `OnRemoving`.
        return RemoveEntity(id);
    }

    [HttpGet]
    [Route("template")]
    [Demand(Permission.Read)]
    public IActionResult GetTemplate()
    {
        // Template contents are adjusted by `MakeTemplate` below.
        return GetTemplateEntity();
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        // Demands only `Public`, so the link description is available without read access.
        return GetResourceDescription();
    }

    [HttpGet]
    [Route("metrics/{measurement}")]
    [Demand(Permission.Project)]
    public IActionResult GetAllMetrics(string measurement)
    {
        // The name is validated against `InputMetrics.None` first, so unknown measurements give
        // 404 and the counter chosen for each key below is never null.
        if (MeasurementToRateCounter(InputMetrics.None, measurement) == null)
            return NotFound();

        // Passed to `ToMeasurementInterval` to reduce each key's last-day histogram to a 20-minute
        // window.
        var retentionPeriod = TimeSpan.FromMinutes(20);

        // The default key uses the cache's default entry; other keys are looked up in the cache,
        // and keys not found there report `InputMetrics.Empty()`.
        var items = from apiKey in Items()
            let inputMetrics = (apiKey.IsDefault ? _inputApiKeys.Value.GetDefault(LazyDocumentSession).GetMetrics() : 
                    _inputApiKeys.Value.TryFind(apiKey, out var inputApi) ? 
                        inputApi.GetMetrics() : 
                        InputMetrics.Empty()
                )
            let counter = MeasurementToRateCounter(inputMetrics, measurement)
            select KeyValuePair.Create(apiKey.Id!, counter.GetLastDayHistogram().ToMeasurementInterval(retentionPeriod).ToApiType());

        // Keyed by key id, so the response is an object of id to timeseries.
        var values = new Dictionary<string, MeasurementTimeseriesPart>(items);
        return Json(values);
    }

    [HttpGet]
    [Route("{id}/metrics/{measurement}")]
    [Demand(Permission.Read, Verify = "Only `Project` principals can view metrics for all keys; others can only request and view metrics for keys that they own.")]
    public IActionResult GetMetric(string id, string measurement)
    {
        // Same order as `GetSingle`: 404 for unknown ids, then 403 for keys the principal does not
        // own.
        if (!LoadSingle(id, out var key))
            return NotFound();

        if (!CurrentPrincipalHasPermission(Permission.Project) && CurrentPrincipal.OnBehalfOfUserId != key.OwnerId)
        {
            throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);
        }

        // Metric source is chosen as in `GetAllMetrics`.
        var inputMetrics = key.IsDefault ? _inputApiKeys.Value.GetDefault(LazyDocumentSession).GetMetrics() : 
                        _inputApiKeys.Value.TryFind(key, out var inputApi) ? 
                            inputApi.GetMetrics() : 
                            InputMetrics.Empty();
        // Unlike `GetAllMetrics`, an unknown measurement is found only after the key loads, and it
        // is thrown with 404.
        var counter = MeasurementToRateCounter(inputMetrics, measurement) ??
                       throw new BadRequestException($"The metric name {measurement} was not recognized.", HttpStatusCode.NotFound);

        // Returns the full last-day histogram, without the 20-minute reduction used for all keys.
        return Json(counter.GetLastDayHistogram().ToApiType());
    }

    /// <summary>
    /// Pre-fills owner and permissions so a template posted back unchanged passes the ownership
    /// rules in `ToExistingDocument`.
    /// </summary>
    protected override ApiKeyEntity MakeTemplate()
    {
        var template = base.MakeTemplate();

        // Non-`Project` principals may only own their keys, so the template is pre-owned by them.
        if (!CurrentPrincipalHasPermission(Permission.Project))
            template.OwnerId = CurrentPrincipal.OnBehalfOfUserId;

        // New keys get `Ingest` by default.
        template.AssignedPermissions.Add(Seq.Api.Model.Security.Permission.Ingest);

        // A template has no traffic, so metrics are cleared.
        template.InputMetrics = null;

        return template;
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var description = base.DescribeResourceGroup();
        // The base Items link is replaced with one advertising the `ownerId` and `shared` query
        // parameters.
        description.Links.Remove("Items");
        description.Links.Add("Items", Qualify("{?ownerId,shared}"));
        // These templates mirror the two metrics routes above.
        description.Links.Add("Metric", Qualify("/{id}/metrics/{measurement}"));
        description.Links.Add("Metrics", Qualify("/metrics/{measurement}"));
        return description;
    }

    protected override ApiKeyEntity ToEntity(ApiKey document)
    {
        // Only the token prefix is mapped; the full token never leaves the document here.
        var entity = base.ToEntity(document);

        entity.Title = document.Title;
        entity.TokenPrefix = document.TokenPrefix;
        entity.AssignedPermissions = document.AssignedPermissions.ToApiPermissions();
        entity.InputSettings = document.InputSettings.ToApiType();
        // Missing cache entries give null, which becomes `InputMetrics.None` below.
        var inputApiKey = document.IsDefault
            ? _inputApiKeys.Value.GetDefault(LazyDocumentSession)
            : _inputApiKeys.Value.TryFind(document, out var candidate)
                ? candidate
                : null;
        entity.InputMetrics = (inputApiKey?.GetMetrics() ?? InputMetrics.None).ToApiType();
        entity.IsDefault = document.IsDefault;
        entity.OwnerId = document.OwnerId;

        // Backwards compatibility for the old API
        if (AcceptedApiVersion < 8)
        {
            // Clients below API version 8 also receive input settings flattened into the old
            // top-level names; `MinimumLevel` is sent as the enum's name, and an absent level or
            // filter becomes JSON null.
            var settings = entity.InputSettings;
            entity.ExtensionData = new Dictionary<string, Newtonsoft.Json.Linq.JToken>
            {
                { "MinimumLevel", settings.MinimumLevel.HasValue ? Newtonsoft.Json.Linq.JToken.FromObject(settings.MinimumLevel.ToString()!) : Newtonsoft.Json.Linq.JValue.CreateNull() },
                { "AppliedProperties", Newtonsoft.Json.Linq.JToken.FromObject(settings.AppliedProperties) },
                { "UseServerTimestamps", Newtonsoft.Json.Linq.JToken.FromObject(settings.UseServerTimestamps) },
                { "InputFilter", settings.Filter == null ? Newtonsoft.Json.Linq.JValue.CreateNull() : Newtonsoft.Json.Linq.JToken.FromObject(settings.Filter) }
            };
        }

        return entity;
    }

    protected override void ToExistingDocument(ApiKeyEntity entity, ApiKey document)
    {
        // Runs for both create and update, so a blank title is refused on either path.
        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A title must be supplied for the API key.", HttpStatusCode.BadRequest);

        // Only validates; the owner is applied inside the escalation check.
        if (entity.OwnerId != null)
            RequireId<Seq.Data.Users.User>(entity.OwnerId);

        // The id is null only for a document that has not been stored yet, which selects the
        // create escalation point.
        InvokeWithPrivilegeEscalationCheck(
            document.Id == null ? EscalationPoint.Create : EscalationPoint.Update, document,
            () =>
            {
                // For `Project` principals the requested owner must be null or themselves. For a
                // key owned by A, principal B may send `OwnerId` null (making it shared) or B
                // (taking it over), while sending A is refused.
                if (CurrentPrincipalHasPermission(Permission.Project))
                {
                    if (entity.OwnerId != null && entity.OwnerId != CurrentPrincipal.OnBehalfOfUserId)
                    {
                        throw new BadRequestException("`Project` principals can only modify personal API keys by taking ownership or making the key shared.", HttpStatusCode.BadRequest);
                    }

                    // The owner field is written only when it actually changes.
                    if (entity.OwnerId != document.OwnerId)
                    {
                        if (entity.OwnerId != null && entity.OwnerId != CurrentPrincipal.OnBehalfOfUserId)
                        {
                            throw new BadRequestException("`Project` principals can only remove ownership from an API key, or assign ownership to themselves.", HttpStatusCode.BadRequest);
                        }

                        document.OwnerId = entity.OwnerId;
                    }
                }
                else
                {
                    // Others must already own the key and keep the same owner, so they can neither
                    // give keys away nor make them shared.
                    if (CurrentPrincipal.OnBehalfOfUserId != document.OwnerId || document.OwnerId != entity.OwnerId)
                    {
                        throw new BadRequestException("Only the current user's items may be modified.", HttpStatusCode.Forbidden);
                    }
                }
            
                document.Title = entity.Title;

                // Permissions are replaced wholesale; an empty list leaves the key with none.
                document.AssignedPermissions.Clear();

                foreach (var permission in entity.AssignedPermissions)
                {
                    var dataPermission = permission.ToDataPermission();
                    document.AssignedPermissions.Add(dataPermission);
                }

                // Omitted input settings reset to defaults rather than keeping the old ones.
                document.InputSettings = entity.InputSettings?.ToDocument() ?? new InputSettings();

                // Applied after the settings are replaced, so legacy fields override what
                // `InputSettings` supplied.
                if (AcceptedApiVersion < 8 && entity.ExtensionData != null)
                {
                    TrySetLegacyInputSettings(document, entity.ExtensionData);
                }
            });
    }

    /// <summary>
    /// Each of the four legacy fields is applied only if present with the expected JSON type;
    /// fields that are absent or mistyped are ignored rather than rejected.
    /// </summary>
    void TrySetLegacyInputSettings(ApiKey document, Dictionary<string, Newtonsoft.Json.Linq.JToken> entityExtensionData)
    {
        var respectedLegacyInputConfiguration = false;
        
        // `Enum.TryParse` here is case-sensitive; a name that fails to parse is ignored.
        if (entityExtensionData.TryGetValue("MinimumLevel", out var legacyMinimumLevel) &&
            legacyMinimumLevel != null && 
            legacyMinimumLevel.Type == Newtonsoft.Json.Linq.JTokenType.String &&
            Enum.TryParse<LogEventLevel>(legacyMinimumLevel.Value<string>(), out var minimumLevel))
        {
            respectedLegacyInputConfiguration = true;
            document.InputSettings.MinimumLevel = minimumLevel;
        }

        // Any `InputFilter` object counts as legacy use, even when its `Filter` is blank and
        // nothing is changed.
        if (entityExtensionData.TryGetValue("InputFilter", out var legacyInputFilter) &&
            legacyInputFilter is Newtonsoft.Json.Linq.JObject legacyInputFilterObject)
        {
            respectedLegacyInputConfiguration = true;
            if (legacyInputFilterObject.TryGetValue("Filter", out var legacyFilterFilter) &&
                legacyFilterFilter.Type == Newtonsoft.Json.Linq.JTokenType.String &&
                !string.IsNullOrWhiteSpace(legacyFilterFilter.Value<string>()))
            {
                // The whole legacy object is converted to a filter part, not only its `Filter`
                // string.
                document.InputSettings.Filter = legacyInputFilter.ToObject<DescriptiveFilterPart>().ToDocument();
            }
        }

        if (entityExtensionData.TryGetValue("AppliedProperties", out var legacyAppliedProperties) &&
            legacyAppliedProperties != null && 
            legacyAppliedProperties.Type == Newtonsoft.Json.Linq.JTokenType.Array)
        {
            respectedLegacyInputConfiguration = true;
            // Replaces the applied property list entirely with the legacy array.
            document.InputSettings.AppliedProperties = legacyAppliedProperties.ToObject<List<EventPropertyPart>>().Select(p => new EventProperty(p.Name) { Value = p.Value }).ToList();
        }

        if (entityExtensionData.TryGetValue("UseServerTimestamps", out var legacyUseServerTimestamps) &&
            legacyUseServerTimestamps != null && 
            legacyUseServerTimestamps.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
        {
            respectedLegacyInputConfiguration = true;
            document.InputSettings.UseServerTimestamps = legacyUseServerTimestamps.Value<bool>();
        }

        // One warning per request, however many legacy fields were applied.
        if (respectedLegacyInputConfiguration)
        {
            Log.Warning("Using legacy API version compatibility to create or update API key {ApiKeyTitle}; this will be removed in a future release", document.Title);
        }
    }
    
    /// <summary>
    /// Ownership is checked before the default-key check, so a non-owner gets 403 even for the
    /// default key.
    /// </summary>
    protected override void OnRemoving(ApiKey document)
    {
        if (!CurrentPrincipalHasPermission(Permission.Project) && CurrentPrincipal.OnBehalfOfUserId != document.OwnerId)
        {
            throw new BadRequestException("Only the current user's items may be removed.", HttpStatusCode.Forbidden);
        }

        // The default key is identified by its fixed document id.
        if (document.Id == "apikey-default")
        {
            throw new BadRequestException("The default API key cannot be removed. To disallow its use, require an API key when ingesting events.", HttpStatusCode.BadRequest);
        }

        // The empty action means only the escalation check itself runs.
        InvokeWithPrivilegeEscalationCheck(EscalationPoint.Remove, document, () => {});
    }

    protected override void OnUpdated(ApiKey document)
    {
        base.OnUpdated(document);

        // Keeps the ingestion cache and permission cache aligned with the stored key right after
        // an update.
        _inputApiKeys.Value.Update(document);
        PermissionsCache.Clear(document.Id!);

        // Since the list of permissions has changed, existing workers must be restarted.
        _workerPool.Value.CancelBelongingToPrincipal(document.Id!);
    }

    /// <summary>
    /// Enables auditing of key changes through the hooks below.
    /// </summary>
    protected override bool CanAuditEntity => true;

    protected override string AuditEntityName => "API key";

    /// <summary>
    /// Create assigns the id before calling this, so the audit message includes it.
    /// </summary>
    protected override AuditOperation BeginAuditCreate(ApiKey document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "ApiKey", "Create", add =>
        {
            add("Entity", document, true);
        }, "Creating API key {Title} with id {ApiKeyId} for owner {OwnerId} and assigned permissions {RoleIds}",
            document.Title, document.Id, document.OwnerId, document.AssignedPermissions);
    }

    /// <summary>
    /// Both snapshots are recorded so the audit shows what changed.
    /// </summary>
    protected override AuditOperation BeginAuditUpdate(ApiKey before, ApiKey after)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "ApiKey", "Update", add =>
        {
            add("EntityBefore", before, true);
            add("EntityAfter", after, true);
        }, "Updating API key with id {ApiKeyId}", before.Id);
    }

    /// <summary>
    /// The audit record keeps the full removed key, not only its id.
    /// </summary>
    protected override AuditOperation BeginAuditRemove(ApiKey document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "ApiKey", "Remove", add =>
        {
            add("Entity", document, true);
        }, "Removing API key {Title} with id {ApiKeyId}", document.Title, document.Id);
    }

    /// <summary>
    /// Matching is case-insensitive: "Input.IngestedEvents" resolves to `IngestedEvents`. Null or
    /// unknown names give null, which callers turn into 404.
    /// </summary>
    static RateCounter? MeasurementToRateCounter(InputMetrics inputMetrics, string? measurement)
    {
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
