/*
 * Provides the REST endpoints for signals on top of a generic entity controller, overriding its
 * hooks. Every hook keeps the same access rule: a signal is either shared (no owner) or personal
 * to the user the principal acts on behalf of. Protected signals need the Project permission to
 * create, change or remove. Incoming entities pass through ToNewDocument or ToExistingDocument,
 * which check access and version before calling MapToExistingDocument, and outgoing documents pass
 * through ToEntity. After an update, active alerts are refreshed and app instances streaming from
 * the signal are reloaded. Static helpers convert signal expressions between their API and stored
 * forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Seq.Api.Model;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;
using Seq.Data;
using Seq.Data.Apps;
using Seq.Data.Security;
using Seq.Data.Signals;
using Seq.Data.Signals.Expressions;
using Seq.Data.Users;
using Seq.Engine.Expressions;
using Seq.Features.Alerting;
using Seq.Features.Apps.Runner;
using Seq.Features.Audit;
using Seq.Web.Api.Shared;
using Seq.Web.Security;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Web.Api;

[Route("api/signals")]
class SignalsController : EntityResourceController<SignalEntity, Signal>
{
    /// <summary>
    /// Both dependencies are Lazy, so each is resolved on first use in OnUpdated rather than on
    /// every request.
    /// </summary>
    readonly Lazy<IAppRunner> _appRunner;
    readonly Lazy<AlertProcessor> _alertProcessor;

    public SignalsController(Lazy<IAppRunner> appRunner, Lazy<AlertProcessor> alertProcessor)
    {
        _appRunner = appRunner;
        _alertProcessor = alertProcessor;
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var descriptor = base.DescribeResourceGroup();
        // The base links are replaced so the URI templates advertise `version` and `partial` for a
        // single item, and `ownerId`, `shared` and `partial` for the list.
        descriptor.Links.Remove("Items");
        descriptor.Links.Remove("Item");
        descriptor.Links.Add("Item", Qualify("/{id}{?version,partial}"));
        descriptor.Links.Add("Items", Qualify("/{?ownerId,shared,partial}"));
        return descriptor;
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.Read, Verify = "Users can only read shared signals, and those that they own.")]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpPost]
    [Route("")]
    [Demand(Permission.Write, Verify = "Users can only create shared signals or personally owned ones. The additional `Project` permission is required to create protected signals.")]
    public Task<IActionResult> Create()
    {
        return CreateEntityAsync();
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.Read, Verify = "Users can only read shared signals, and those that they own.")]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpPut]
    [Route("{id}")]
    [Demand(Permission.Write, Verify = "Users can only update shared signals and those that they own. The additional `Project` permission is required to update protected signals.")]
    public Task<IActionResult> Update(string id)
    {
        return UpdateEntityAsync(id);
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.Write, Verify = "Users can only remove shared signals and those that they own. The additional `Project` permission is required to remove protected signals.")]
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
    
    protected override SignalEntity MakeTemplate()
    {
        var template = base.MakeTemplate();
        template.Title = "New Signal";
        // This is null when the principal is not a User, so such callers get a template for a
        // shared signal.
        template.OwnerId = (CurrentPrincipal as User)?.Id;
        return template;
    }

    protected override bool LoadSingle(string id, out Signal document)
    {
        if (!base.LoadSingle(id, out document))
            return false;

        // The owner check ignores case. A personal signal owned by someone else is refused with
        // 403, while a shared signal (null owner) loads for anyone who passed the Read demand.
        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals are available.", HttpStatusCode.Forbidden);

        return true;
    }
    
    protected override Signal ToNewDocument(SignalEntity entity)
    {
        // The owner is checked before any mapping, so a request naming another user as owner fails
        // before a document is built.
        if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals can be created.", HttpStatusCode.Forbidden);

        if (entity.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can create protected signals.", HttpStatusCode.Forbidden);
        
        var signal = new Signal(entity.Title!)
        {
            OwnerId = entity.OwnerId
        };
        // ToExistingDocument repeats the protection and ownership checks against the new document,
        // whose OwnerId was just set from the entity. It then validates the remaining fields and
        // maps them.
        ToExistingDocument(entity, signal);
        
        // This only fills a blank description, and only for User principals. For example, user
        // `ops` creating a signal without a description gets "Created by `ops`".
        if (string.IsNullOrWhiteSpace(signal.Description) && CurrentPrincipal is User u)
            signal.Description = $"Created by `{u.Username}`";
        
        return signal;
    }

    protected override void ToExistingDocument(SignalEntity entity, Signal document)
    {
        if (!CurrentPrincipalHasPermission(Permission.Project))
        {
            // Because protection can be toggled, current protection status is checked here as well.
            if (entity.IsProtected)
                throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can update protected signals.", HttpStatusCode.Forbidden);

            // Checking the stored flag also blocks unprotecting: a request with IsProtected false
            // still fails if the stored signal is protected.
            if (document.IsProtected)
                throw new BadRequestException("The signal is protected and can be updated by administrators only.", HttpStatusCode.Forbidden);
        }

        // Both the requested and the stored owner must be null or the acting user. This stops
        // ownership from being moved to or from another user.
        if ((entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)) ||
            (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)))
            throw new BadRequestException("Only shared or personal signals can be edited.", HttpStatusCode.Forbidden);

        // Turning a personal signal into a shared one is allowed (entity owner null, document
        // owner set). The reverse, from shared to personal, is refused.
        if (entity.OwnerId != null && document.OwnerId == null)
            throw new BadRequestException("Shared signals cannot be converted into personal signals. " +
                                          "If this is necessary, create a personal clone of the signal and remove the shared copy.", HttpStatusCode.BadRequest);
        
        var ownerId = Normalize(entity.OwnerId);
        // A named owner id must pass RequireId<User> before it is stored on the document.
        if (ownerId != null)
            RequireId<User>(ownerId);

        var revision = Request.Query["version"];
        // This is an optimistic concurrency check: a `version` value that parses but differs from
        // the stored version gives 409. A missing or unparseable value skips the check. For
        // example, `?version=3` against a document at version 4 fails.
        if (!string.IsNullOrWhiteSpace(revision) && 
            int.TryParse(revision, out var expectedVersion) && 
            expectedVersion != document.Version)
        {
            throw new BadRequestException($"The signal was edited by another user. Please undo and re-apply your changes.", HttpStatusCode.Conflict);
        }

        // Title and grouping are validated after the access checks, so an unauthorized request
        // gets 403 even when its body is also invalid.
        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A title must be supplied for the signal.", HttpStatusCode.BadRequest);
        
        if (entity.Grouping == Seq.Api.Model.Signals.SignalGrouping.Explicit &&
            string.IsNullOrWhiteSpace(entity.ExplicitGroupName))
            throw new BadRequestException("A non-empty group name must be supplied in order to use explicit signal grouping.", HttpStatusCode.BadRequest);
        
        // The owner is set here rather than in MapToExistingDocument, so the static mapping used
        // for ephemeral signals never assigns owners.
        document.OwnerId = ownerId;
        MapToExistingDocument(entity, document);
    }

    /// <summary>
    /// Copies the client-editable fields onto a document without any access checks.
    /// SignalContentController also calls it to build unsaved, ephemeral signals.
    /// </summary>
    public static void MapToExistingDocument(SignalEntity entity, Signal document)
    {
        document.Title = Normalize(entity.Title)!;
        document.Description = Normalize(entity.Description);
        document.IsProtected = entity.IsProtected;
        document.Grouping = (Seq.Data.Signals.SignalGrouping)entity.Grouping;
        document.ExplicitGroupName = Normalize(entity.ExplicitGroupName);
        // Missing filters are passed to UpdateFilters as an empty sequence.
        document.UpdateFilters((entity.Filters ?? new List<DescriptiveFilterPart>()).Select(f => f.ToDocument()));
        // IndexId follows IsIndexSuppressed. Suppressing drops an existing id, and unsuppressing a
        // document with no id assigns a fresh Guid. An unchanged state keeps the current id.
        if (entity.IsIndexSuppressed && document.IndexId != null)
            document.IndexId = null;
        if (!entity.IsIndexSuppressed && document.IndexId == null)
            document.IndexId = Guid.NewGuid();
        // Every column expression is validated, so a single invalid column rejects the whole
        // request with 400. Null columns become an empty list.
        document.Columns = entity.Columns?.Select(c => new SignalColumn(EnsureValidColumn(c.Expression))).ToList() ?? new List<SignalColumn>();
    }

    protected override IEnumerable<Signal> Items()
    {
        var ownerId = (string?)Request.Query["ownerId"];
        // Clients below API version 6 always receive shared signals, whatever `shared` says.
        var shared = DefaultedBoolQuery("shared") || AcceptedApiVersion < 6;
        // At least one of `ownerId` or `shared` must select something, or the request is rejected.
        if (string.IsNullOrEmpty(ownerId) && !shared)
            throw new BadRequestException("Only shared or personal signals can be requested.", HttpStatusCode.BadRequest);

        var ownerFilter = !string.IsNullOrEmpty(ownerId);
        if (ownerFilter)
            RequireId<User>(ownerId!);
        // Listing by owner is only allowed for the acting user's own id.
        if (ownerFilter && !ownerId!.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals can be requested.", HttpStatusCode.Forbidden);
        
        var found = base.Items();
        // Filtering happens after the base load. For example, `ownerId=u1&shared=true` returns
        // u1's signals plus unowned ones, while `shared=true` alone returns only unowned ones.
        return found.Where(d => (ownerFilter && ownerId!.Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase)) || 
                                (shared && d.OwnerId == null));
    }

    protected override SignalEntity ToEntity(Signal document)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        
        var entity = base.ToEntity(document);
        // The Self link embeds the current version, so a client that follows it for an update
        // sends the value checked in ToExistingDocument.
        entity.Links["Self"] = Qualify("/{id}{?version}", new {id = document.Id, version = document.Version});
        entity.IsProtected = document.IsProtected;
        entity.Title = document.Title;
        entity.OwnerId = document.OwnerId;
        // Suppression is not stored as a flag; it is derived from the absence of an IndexId.
        entity.IsIndexSuppressed = document.IndexId == null;
        entity.Description = document.Description;
        entity.Grouping = (Seq.Api.Model.Signals.SignalGrouping)document.Grouping;
        entity.ExplicitGroupName = document.ExplicitGroupName;
        // With `partial=true`, filters and columns are not filled in, which keeps list responses
        // smaller.
        if (!DefaultedBoolQuery("partial"))
        {
            entity.Filters = document.Filters.Select(f => f.ToApiType()).ToList();
            entity.Columns = document.Columns.Select(c => new SignalColumnPart { Expression = c.Expression }).ToList();
        }

        return entity;
    }

    protected override void OnUpdated(Signal instance)
    {
        // Active alerts are updated with the changed signal before app runners are considered.
        _alertProcessor.Value.UpdateActiveAlerts(instance);
        
        // Restart app runners if the source of their stream involves this signal.
        foreach (var appInstance in DocumentSession.LoadAll<AppInstance>())
        {
            // Every app instance is loaded and checked. Only instances whose streamed signal
            // expression references this signal's id are reloaded.
            if (appInstance.StreamedSignalExpression?.References(instance.Id) == true)
            {
                Log.Debug("Signal {SignalId} is in use by app instance {AppInstanceId}, reloading", instance.Id, appInstance.Id);
                _appRunner.Value.Reload(appInstance.Id);
            }
        }
    }

    public static SignalExpression? MapToSignalExpressionOrNull(SignalExpressionPart? signalExpressionPart)
    {
        if (signalExpressionPart == null)
            return null;

        return MapToSignalExpression(signalExpressionPart);
    }

    static SignalExpression MapToSignalExpression(SignalExpressionPart signalExpressionPart)
    {
        if (signalExpressionPart == null) throw new ArgumentNullException(nameof(signalExpressionPart));
        
        // Binary kinds recurse on Left and Right. For example, Union(Concrete a,
        // Intersect(Concrete b, Concrete c)) maps node by node into the same tree. An unset or
        // unknown kind gives 400.
        switch (signalExpressionPart.Kind)
        {
            case SignalExpressionKind.Concrete:
                return SignalExpression.Concrete(signalExpressionPart.SignalId!);

            case SignalExpressionKind.Intersect:
                return SignalExpression.Intersect(MapToSignalExpression(signalExpressionPart.Left!),
                    MapToSignalExpression(signalExpressionPart.Right!));

            case SignalExpressionKind.Union:
                return SignalExpression.Union(MapToSignalExpression(signalExpressionPart.Left!), MapToSignalExpression(signalExpressionPart.Right!));

            default:
                throw new BadRequestException("A signal expression kind must be specified", HttpStatusCode.BadRequest);
        }
    }

    public static SignalExpressionPart? MapToSignalExpressionPartOrNull(SignalExpression? signalExpression)
    {
        if (signalExpression == null)
            return null;
        
        switch (signalExpression)
        {
            case ConcreteSignalExpression concreteExpression:
                return new SignalExpressionPart
                {
                    Kind = SignalExpressionKind.Concrete,
                    SignalId = concreteExpression.SignalId
                };

            // Any operator other than Intersect is written out as Union.
            case BinarySignalExpression binaryExpression:
                return new SignalExpressionPart
                {
                    Kind = binaryExpression.Operator == SignalExpressionOperator.Intersect ? SignalExpressionKind.Intersect : SignalExpressionKind.Union,
                    Left = MapToSignalExpressionPartOrNull(binaryExpression.Left),
                    Right = MapToSignalExpressionPartOrNull(binaryExpression.Right)
                };

            // An unknown expression type is raised as an ArgumentException rather than a bad
            // request, since the value comes from stored data, not the request.
            default:
                throw new ArgumentException($"Unexpected signal expression type `{signalExpression.GetType()}`.", nameof(signalExpression));
        }
    }
    
    protected override void OnRemoving(Signal document)
    {
        // Protection is checked before ownership, so a protected signal owned by another user
        // reports the protection message when the principal lacks Project.
        if (document.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can remove protected signals.", HttpStatusCode.Forbidden);
        
        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals can be removed.", HttpStatusCode.Forbidden);
    }

    static string EnsureValidColumn(string expression)
    {
        // Only the expression syntax is checked here, and the parser's error text is appended to
        // the 400 message.
        if (!UserExpressionSyntax.IsValidQueryExpression(expression, out var error))
            throw new BadRequestException($"The column `{expression}` is not a valid expression. {error}", HttpStatusCode.BadRequest);
        return expression;
    }

    protected override bool CanAuditEntity => true;

    protected override AuditOperation BeginAuditCreate(Signal document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "Signal", nameof(Create),
            add => add("Entity", document, true),
            "Creating signal {Title} with id {SignalId}", document.Title, document.Id);
    }

    protected override AuditOperation BeginAuditUpdate(Signal before, Signal after)
    {
        // Updates record both the before and the after snapshot, while create and remove record a
        // single entity.
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "Signal", nameof(Update),
            add => { add("EntityBefore", before, true); add("EntityAfter", after, true); },
            "Updating signal with id {SignalId}", before.Id);
    }

    protected override AuditOperation BeginAuditRemove(Signal document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "Signal", nameof(Remove),
            add => add("Entity", document, true),
            "Removing signal {Title} with id {SignalId}", document.Title, document.Id);
    }
}
