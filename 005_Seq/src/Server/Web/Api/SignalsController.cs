/*
 * Serves the signals HTTP API: listing, creating, reading, updating and removing signals, plus a
 * template and a resource description, with each endpoint delegating to the inherited
 * entity-resource methods and customizing them through overrides. A signal with a null owner is
 * shared; one with an owner is usable only by a principal acting on behalf of that owner (compared
 * case-insensitively), and protected signals need the Project permission to create, change or
 * remove. Incoming entities are checked in ToNewDocument or ToExistingDocument and then copied by
 * MapToExistingDocument, while ToEntity maps stored signals back out. OnUpdated refreshes active
 * alerts and reloads app instances whose streamed signal expression references the signal, and
 * static helpers convert signal expressions between API parts and the data model recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Autofac.Features.AttributeFilters;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;
using Seq.Data.Security;
using Seq.Data.Signals;
using Seq.Data.Signals.Expressions;
using Seq.Data.Users;
using Seq.Engine.Expressions;
using Seq.Server.Features.Alerting;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Audit;
using Seq.Server.Web.Api.Shared;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api;

[Route("api/signals")]
class SignalsController : EntityResourceController<SignalEntity, Signal>
{
    /// <summary>
    /// Both dependencies are lazy, so the app runner and alert processor are resolved only when
    /// OnUpdated first touches their Value.
    /// </summary>
    readonly Lazy<IAppRunner> _appRunner;
    readonly Lazy<AlertProcessor> _alertProcessor;

    public SignalsController(Lazy<IAppRunner> appRunner, Lazy<AlertProcessor> alertProcessor)
    {
        _appRunner = appRunner;
        _alertProcessor = alertProcessor;
    }

    /// <summary>
    /// The inherited Item and Items links are removed and re-added with templates advertising the
    /// version, partial, ownerId and shared query parameters that this controller reads.
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();
        group.Links.Remove("Items");
        group.Links.Remove("Item");

        group.Links.Add("Item", Qualify("/{id}{?version,partial}"));
        group.Links.Add("Items", Qualify("/{?ownerId,shared,partial}"));

        return group;
    }

    /// <summary>
    /// Find signals.
    /// </summary>
    /// <remarks>Responds with a JSON object whose `Resources` property is the collection of found signals. Where shared signals are required, use the query string `?shared=true` or supply the empty value as the `ownerId` parameter.</remarks>
    [HttpGet]
    [Route("")]
    [Demand(Permission.Read, Verify="Users can only read shared signals, and those that they own.")]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    /// <summary>
    /// Create a signal.
    /// </summary>
    /// <remarks>Responds with the new signal as a JSON object. Send one or more `Filters` in the data object to get started.</remarks>
    [HttpPost]
    [Route("")]
    [Demand(Permission.Write, Verify="Users can only create shared signals or personally owned ones. The additional `Project` permission is required to create protected signals.")]
    public IActionResult Create()
    {
        return CreateEntity();
    }

    /// <summary>
    /// Get a signal.
    /// </summary>
    /// <param name="id">The signal's id.</param>
    /// <remarks>Responds with a JSON object representing the signal. The object will include a `Version` number reflecting the current version, and an iteration on the `version` parameter may be specified in `PUT` or `DELETE` URL to avoid conflicting updates.</remarks>
    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.Read, Verify="Users can only read shared signals, and those that they own.")]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    /// <summary>
    /// Update a signal.
    /// </summary>
    /// <param name="id">The signal's id.</param>
    /// <remarks>Send all or part of a `SignalEntity` object to update. To avoid conflicting updates, use the `version` parameter. This must match the signal in the destination or the request will fail. If this happens - something else has edited the signal - the current copy must be re-loaded, changes reapplied, and the request re-submitted.</remarks>
    [HttpPut]
    [Route("{id}")]
    [Demand(Permission.Write, Verify="Users can only update shared signals and those that they own. The additional `Project` permission is required to update protected signals.")]
    public IActionResult Update(string id)
    {
        return UpdateEntity(id);
    }

    /// <summary>
    /// Remove a signal.
    /// </summary>
    /// <param name="id">The signal's id.</param>
    /// <remarks>Specify the optional `version` to avoid conflicting deletions.</remarks>
    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.Write, Verify="Users can only remove shared signals and those that they own. The additional `Project` permission is required to remove protected signals.")]
    public IActionResult Remove(string id)
    {
        return RemoveEntity(id);
    }

    /// <summary>
    /// Get the signal template.
    /// </summary>
    /// <remarks>The template can be used as a basis to create new signals.</remarks>
    [HttpGet]
    [Route("template")]
    [Demand(Permission.Write)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    /// <summary>
    /// Get links to resources and other descriptive information about the API.
    /// </summary>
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
        // When the principal is not a User the owner stays null, so the template describes a
        // shared signal.
        template.OwnerId = (CurrentPrincipal as User)?.Id;
        return template;
    }

    protected override bool LoadSingle(string id, out Signal document)
    {
        if (!base.LoadSingle(id, out document))
            return false;

        // Shared signals pass; a personal signal owned by user A, requested by a caller acting for
        // user B, yields 403 rather than not-found.
        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals are available.", HttpStatusCode.Forbidden);

        return true;
    }

    protected override Signal ToNewDocument(SignalEntity entity)
    {
        // A new signal may only be shared or owned by the acting user, and marking it protected
        // needs the Project permission.
        if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals can be created.", HttpStatusCode.Forbidden);

        if (entity.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only administrators and project owners can create protected signals.", HttpStatusCode.Forbidden);

        // The owner is set before ToExistingDocument runs, so its shared-to-personal check sees
        // matching owners and does not fire on create.
        var signal = new Signal(entity.Title)
        {
            OwnerId = entity.OwnerId
        };
        // All validation and field mapping for updates is reused here, including the optional
        // version check against the new document.
        ToExistingDocument(entity, signal);

        // A default description naming the creating user is applied only when none was supplied
        // and the principal is a User.
        if (string.IsNullOrWhiteSpace(signal.Description) &&
            CurrentPrincipal is User user)
            signal.Description = $"Created by `{user.Username}`";

        return signal;
    }

    protected override void ToExistingDocument(SignalEntity entity, Signal document)
    {
        // Without the Project permission, neither the incoming nor the stored copy may be
        // protected, so such callers can neither set nor clear the flag.
        if (!CurrentPrincipalHasPermission(Permission.Project))
        {
            if (entity.IsProtected)
                throw new BadRequestException("Only administrators and project owners can update protected signals.", HttpStatusCode.Forbidden);
            
            if (document.IsProtected)
                throw new BadRequestException("The signal is protected and can be updated by administrators only.", HttpStatusCode.Forbidden);
        }
        
        // The normalized owner id is what gets stored and checked with RequireId; the ownership
        // checks below compare the raw values.
        var ownerId = Normalize(entity.OwnerId);
        // Both the requested owner and the current owner must be null or the acting user, which
        // blocks moving a signal into or out of another user's hands.
        if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase) ||
            document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals can be edited.", HttpStatusCode.Forbidden);

        // Converting a shared signal (null stored owner) into a personal one is refused; the
        // opposite direction is allowed by this check.
        if (entity.OwnerId != null && document.OwnerId == null)
            throw new BadRequestException("Shared signals cannot be converted into personal signals. If this is necessary, create a personal clone of the signal and remove the shared copy.", HttpStatusCode.BadRequest);

        if (ownerId != null)
            RequireId<User>(ownerId);

        // Optimistic concurrency: a missing or non-integer version is ignored, but with a stored
        // Version of 4 a request carrying ?version=3 gets 409 Conflict.
        var version = Request.Query["version"];
        if (!string.IsNullOrWhiteSpace(version) && int.TryParse(version, out var iv) && iv != document.Version)
            throw new BadRequestException("The signal was edited by another user. Please undo and re-apply your changes.",
                HttpStatusCode.Conflict);

        // The version is bumped only for documents that already have an Id, after the conflict
        // check has compared against the old value.
        if (document.Id != null)
            document.Version++;

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A title must be supplied for the signal.", HttpStatusCode.BadRequest);

        // Explicit grouping is meaningless without a name, so a blank ExplicitGroupName is
        // rejected only in that grouping mode.
        if (entity.Grouping == SignalGrouping.Explicit && string.IsNullOrWhiteSpace(entity.ExplicitGroupName))
            throw new BadRequestException("A non-empty group name must be supplied in order to use explicit signal grouping.", HttpStatusCode.BadRequest);

        document.OwnerId = ownerId;

        MapToExistingDocument(entity, document);
    }

    /// <summary>
    /// Copies fields with no permission or ownership checks, so callers must validate first as
    /// ToExistingDocument does; null filter or column lists become empty lists.
    /// </summary>
    public static void MapToExistingDocument(SignalEntity entity, Signal document)
    {
        document.Title = Normalize(entity.Title);
        document.Description = Normalize(entity.Description);
        document.IsProtected = entity.IsProtected;
        document.Grouping = entity.Grouping;
        document.ExplicitGroupName = Normalize(entity.ExplicitGroupName);
        document.UpdateFilters((entity.Filters ?? new List<DescriptiveFilterPart>()).Select(f => f.ToDocument()));

        // Suppressing the index clears IndexId; unsuppressing assigns a fresh Guid only when none
        // exists, so an existing index id is kept unchanged and a suppress-then-unsuppress cycle
        // yields a new one.
        if (entity.IsIndexSuppressed && document.IndexId is not null)
            document.IndexId = null;
        else if (!entity.IsIndexSuppressed && document.IndexId is null)
            document.IndexId = Guid.NewGuid();

        // Each column expression is validated, and the first invalid one aborts the mapping with
        // 400.
        document.Columns = entity.Columns?.Select(c => new SignalColumn(EnsureValidColumn(c.Expression))).ToList() ?? new List<SignalColumn>();
    }

    protected override IEnumerable<Signal> Items()
    {
        // Callers must ask for shared signals, their own signals, or both; clients on API versions
        // below 6 always receive shared ones.
        string? ownerId = Request.Query["ownerId"];
        var shared = DefaultedBoolQuery("shared") || AcceptedApiVersion < 6;
        // For example, ?ownerId= with shared=false gives 400, while ?ownerId=u1&shared=true from a
        // caller acting for u1 returns u1's signals plus all shared signals.
        if (string.IsNullOrEmpty(ownerId) && !shared)
            throw new BadRequestException("Only shared or personal signals can be requested.", HttpStatusCode.BadRequest);

        var includeOwner = !string.IsNullOrEmpty(ownerId);
        // The owner id goes through RequireId<User> before the ownership comparison, so both
        // checks apply whenever ownerId is present.
        if (includeOwner)
            RequireId<User>(ownerId!);

        if (includeOwner && !ownerId!.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals can be requested.", HttpStatusCode.Forbidden);

        return base.Items().Where(d => (includeOwner && ownerId!.Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase)) || (shared && d.OwnerId == null));
    }

    /// <summary>
    /// The Self link carries the current version for use in later PUT or DELETE requests, and
    /// IsIndexSuppressed is derived from whether IndexId is absent.
    /// </summary>
    protected override SignalEntity ToEntity(Signal document)
    {
        if (document is null)
            throw new ArgumentNullException(nameof(document));

        var entity = base.ToEntity(document);
        entity.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });
        entity.IsProtected = document.IsProtected;
        entity.Title = document.Title;
        entity.OwnerId = document.OwnerId;
        entity.IsIndexSuppressed = !document.IndexId.HasValue;
        entity.Description = document.Description;
        entity.Grouping = document.Grouping;
        entity.ExplicitGroupName = document.ExplicitGroupName;
        // With ?partial=true, Filters and Columns are not filled in, keeping list responses small.
        if (!DefaultedBoolQuery("partial"))
        {
            entity.Filters = document.Filters.Select(f => f.ToEntity()).ToList();
            entity.Columns = document.Columns.Select(c => new SignalColumnPart {Expression = c.Expression}).ToList();
        }

        return entity;
    }

    /// <summary>
    /// Alerts are refreshed first; then every app instance is loaded and only those whose streamed
    /// signal expression references this signal id are reloaded.
    /// </summary>
    protected override void OnUpdated(Signal instance)
    {
        _alertProcessor.Value.UpdateActiveAlerts(instance);
        
        var apps = DocumentSession.LoadAll<Data.Apps.AppInstance>();
        foreach (var app in apps)
        {
            if (app.StreamedSignalExpression?.References(instance.Id) == true)
            {
                Log.Debug("Signal {SignalId} is in use by app instance {AppInstanceId}, reloading", instance.Id, app.Id);
                _appRunner.Value.Reload(app.Id);
            }
        }
    }

    /// <summary>
    /// A null part maps to a null expression; anything else is converted by the recursive mapper
    /// below.
    /// </summary>
    public static SignalExpression? MapToSignalExpressionOrNull(SignalExpressionPart? signalExpressionPart)
    {
        return signalExpressionPart == null ? null : MapToSignalExpression(signalExpressionPart);
    }

    /// <summary>
    /// Concrete parts become single-signal expressions and Intersect or Union parts recurse into
    /// Left and Right, so Union(Concrete a, Intersect(b, c)) maps node by node; an unspecified kind
    /// gives 400.
    /// </summary>
    static SignalExpression MapToSignalExpression(SignalExpressionPart signalExpressionPart)
    {
        if (signalExpressionPart == null)
            throw new ArgumentNullException(nameof(signalExpressionPart));

        switch (signalExpressionPart.Kind)
        {
            case SignalExpressionKind.Concrete:
                return SignalExpression.Concrete(signalExpressionPart.SignalId!);
            case SignalExpressionKind.Intersect:
                return SignalExpression.Intersect(
                    MapToSignalExpression(signalExpressionPart.Left!),
                    MapToSignalExpression(signalExpressionPart.Right!));
            case SignalExpressionKind.Union:
                return SignalExpression.Union(
                    MapToSignalExpression(signalExpressionPart.Left!),
                    MapToSignalExpression(signalExpressionPart.Right!));
            default:
                throw new BadRequestException("A signal expression kind must be specified", HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// The inverse of MapToSignalExpression: binary operators other than Intersect map to Union,
    /// and an unrecognized expression subtype raises ArgumentException.
    /// </summary>
    public static SignalExpressionPart? MapToSignalExpressionPartOrNull(SignalExpression? signalExpression)
    {
        if (signalExpression is null)
            return null;

        switch (signalExpression)
        {
            case ConcreteSignalExpression concreteSignalExpression:
                return new SignalExpressionPart
                {
                    Kind = SignalExpressionKind.Concrete,
                    SignalId = concreteSignalExpression.SignalId
                };

            case BinarySignalExpression binarySignalExpression:
                return new SignalExpressionPart
                {
                    Kind = binarySignalExpression.Operator == BinarySignalExpression.LogicalOperator.Intersect
                        ? SignalExpressionKind.Intersect
                        : SignalExpressionKind.Union,
                    Left = MapToSignalExpressionPartOrNull(binarySignalExpression.Left),
                    Right = MapToSignalExpressionPartOrNull(binarySignalExpression.Right)
                };

            default:
                throw new ArgumentException($"Unexpected signal expression type `{signalExpression.GetType()}`.", nameof(signalExpression));
        }
    }

    /// <summary>
    /// Removal applies the same protection and ownership rules as updates, so shared and own
    /// signals can be removed, the latter only by their owner.
    /// </summary>
    protected override void OnRemoving(Signal document)
    {
        if (document.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only administrators and project owners can remove protected signals.", HttpStatusCode.Forbidden);

        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal signals can be removed.", HttpStatusCode.Forbidden);
    }

    /// <summary>
    /// Returning the expression unchanged lets the check be used inline while building columns; the
    /// parser's error text is appended to the 400 message.
    /// </summary>
    static string EnsureValidColumn(string expression)
    {
        if (!UserExpressionSyntax.IsValidSqlExpression(expression, out var error))
            throw new BadRequestException($"The column `{expression}` is not a valid expression. {error}", HttpStatusCode.BadRequest);

        return expression;
    }
    
    /// <summary>
    /// Enables the audit hooks below, which record the whole document for creates and removes, and
    /// both copies for updates.
    /// </summary>
    protected override bool CanAuditEntity => true;

    protected override AuditOperation BeginAuditCreate(Signal document)
    {
        return AuditOperation.Begin(
            AuditLog,
            CurrentPrincipal,
            "Signal",
            "Create",
            add => add("Entity", document, true),
            "Creating signal {Title} with id {SignalId}", document.Title, document.Id);
    }

    /// <summary>
    /// Both the before and after documents are logged so the change can be reconstructed from the
    /// audit entry.
    /// </summary>
    protected override AuditOperation BeginAuditUpdate(Signal before, Signal after)
    {
        return AuditOperation.Begin(
            AuditLog,
            CurrentPrincipal,
            "Signal",
            "Update",
            add =>
            {
                add("EntityBefore", before, true);
                add("EntityAfter", after, true);
            },
            "Updating signal with id {SignalId}", before.Id);
    }

    protected override AuditOperation BeginAuditRemove(Signal document)
    {
        return AuditOperation.Begin(
            AuditLog,
            CurrentPrincipal,
            "Signal",
            "Remove",
            add => add("Entity", document, true),
            "Removing signal {Title} with id {SignalId}", document.Title, document.Id);
    }
}
