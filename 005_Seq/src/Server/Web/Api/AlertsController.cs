/*
 * Serves the alert REST resource at api/alerts, overriding hooks of the generic entity controller
 * to load, filter, validate and map alerts between the stored Alert document and the AlertEntity
 * API shape. Every read, write and removal enforces one ownership rule: an alert is either shared
 * (no OwnerId) or personal to the user the request acts on behalf of, and protected alerts
 * additionally need the Project permission. New documents are built in ToNewDocument and then
 * completed by ToExistingDocument, which also handles updates, checks an optional version for
 * concurrent edits, resolves notification channels against app instances with encrypted setting
 * overrides, and validates referenced signals and the generated alert query. After a create or
 * update, the lazily resolved AlertProcessor is told about the alert, and each create, update and
 * removal is audited with the full document.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Alerting;
using Seq.Api.Model.LogEvents;
using Seq.Data.Alerting;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Data.Signals;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Analysis;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Queries.Parser;
using Seq.Engine.Time;
using Seq.Engine.Util;
using Seq.Server.Features.Alerting;
using Seq.Server.Features.Apps;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Installation.Definitions;
using Seq.Server.Features.Signals;
using Seq.Server.Web.Security;
using Serilog;
using System;
using Seq.Data.Apps;
using Seq.Data.Users;
using Column = Seq.Data.Shared.Column;

namespace Seq.Server.Web.Api;

[Route("api/alerts")]
#pragma warning disable IDISP006
class AlertsController : EntityResourceController<AlertEntity, Alert>
#pragma warning restore IDISP006
{
    /// <summary>
    /// Resolved only on first use, which happens only in OnCreated and OnUpdated.
    /// </summary>
    readonly Lazy<AlertProcessor> _alertProcessor;
    /// <summary>
    /// Used only when notification setting overrides are converted for storage in
    /// MapToNotificationChannels.
    /// </summary>
    readonly Lazy<IPortableEncryption> _encryption;

    public AlertsController(
        Lazy<AlertProcessor> alertProcessor,
        Lazy<IPortableEncryption> encryption)
    {
        _alertProcessor = alertProcessor;
        _encryption = encryption;
    }

    /// <summary>
    /// Adds link templates that match this controller's query parameters: version on a single item,
    /// ownerId and shared for the list (see Items), and signal and q for the template (see
    /// MakeTemplate).
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var resourceGroup = base.DescribeResourceGroup();
        resourceGroup.Links["Item"] = Qualify("/{id}{?version}");
        resourceGroup.Links["Items"] = Qualify("/{?ownerId,shared}");
        resourceGroup.Links["Template"] = Qualify("/template{?signal,q}");
        return resourceGroup;
    }

    /// <summary>
    /// The ownership rule named in Verify is applied by the Items override, which rejects list
    /// requests that are neither shared nor for the current user.
    /// </summary>
    [HttpGet]
    [Route("")]
    [Demand(Permission.Read, Verify = "Users can only read shared alerts, and those that they own.")]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpPost]
    [Route("")]
    [Demand(Permission.Write, Verify = "Users can only create shared alerts or personally owned ones. The additional `Project` permission is required to create protected alerts.")]
    public IActionResult Create()
    {
        return CreateEntity();
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.Read, Verify = "Users can only read shared alerts, and those that they own.")]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpPut]
    [Route("{id}")]
    [Demand(Permission.Write, Verify = "Users can only update shared alerts and those that they own. The additional `Project` permission is required to update protected alerts.")]
    public IActionResult Update(string id)
    {
        return UpdateEntity(id);
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.Write, Verify = "Users can only remove shared alerts and those that they own. The additional `Project` permission is required to remove protected alerts.")]
    public IActionResult Remove(string id)
    {
        return RemoveEntity(id);
    }

    /// <summary>
    /// Needs Write rather than Read because a template is only useful for creating an alert.
    /// </summary>
    [HttpGet]
    [Route("template")]
    [Demand(Permission.Write)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    /// <summary>
    /// Publicly readable, so clients can discover the link templates from DescribeResourceGroup
    /// without any permission.
    /// </summary>
    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    /// <summary>
    /// A personal alert owned by someone else is rejected with 403 instead of returning false. The
    /// caller therefore learns that the alert exists but is forbidden. Owner ids are compared
    /// case-insensitively, so an OwnerId of "users-1" matches a principal "USERS-1".
    /// </summary>
    protected override bool LoadSingle(string id, [NotNullWhen(true)] out Alert? document)
    {
        if (!base.LoadSingle(id, out document))
            return false;

        if (document.OwnerId != null &&
            !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new BadRequestException("Only shared or personal alerts are available.", HttpStatusCode.Forbidden);
        }
            
        return true;
    }

    /// <summary>
    /// Filters the list by the ownerId and shared query parameters. Asking for neither gives 400.
    /// An ownerId that is not a known user fails in RequireId, and any other user's id gives 403.
    /// Because &amp;&amp; binds tighter than ||, the filter keeps alerts owned by ownerId or shared
    /// alerts: ownerId=users-1&amp;shared=true returns both sets, while shared=true alone returns
    /// only alerts with no owner.
    /// </summary>
    protected override IEnumerable<Alert> Items()
    {
        var ownerId = NormalizedStringQuery("ownerId");
        var shared = DefaultedBoolQuery("shared");
            
        if (ownerId == null && !shared)
            throw new BadRequestException("Only shared or personal alerts can be requested.", HttpStatusCode.BadRequest);

        var includeOwner = !string.IsNullOrEmpty(ownerId);
        if (includeOwner)
            RequireId<User>(ownerId!);

        if (includeOwner &&
            !ownerId!.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new BadRequestException("Only shared or personal alerts can be requested.", HttpStatusCode.Forbidden);
        }
            
        return base.Items().Where(w => includeOwner && ownerId!.Equals(w.OwnerId, StringComparison.OrdinalIgnoreCase) || (shared && w.OwnerId == null) );
    }

    /// <summary>
    /// Runs before removal. The protected check comes first, so a protected alert owned by another
    /// user reports the missing Project permission rather than the ownership failure.
    /// </summary>
    protected override void OnRemoving(Alert document)
    {
        if (document.IsProtected &&
            !CurrentPrincipalHasPermission(Permission.Project))
        {
            throw new BadRequestException("Only administrators and project owners can remove protected alerts.", HttpStatusCode.Forbidden);
        }

        if (document.OwnerId != null &&
            !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new BadRequestException("Only shared or personal alerts can be removed.", HttpStatusCode.Forbidden);
        }
    }

    /// <summary>
    /// Builds a prefilled new alert from optional signal and q (query text) parameters. Only a User
    /// principal becomes the owner; any other principal gets a shared template. Without q the
    /// template counts events per minute and fires on any event; with q the query's select, where,
    /// group by and having are translated into alert parts.
    /// </summary>
    protected override AlertEntity MakeTemplate()
    {
        var signal = NormalizedStringQuery("signal");
        var filter = NormalizedStringQuery("q");

        var entity = base.MakeTemplate();
        entity.Title = "New Alert";
        entity.OwnerId = CurrentPrincipal is User u ? u.Id : null;
        entity.NotificationLevel = LogEventLevel.Error;

        if (signal != null)
        {
            // The signal text is parsed and converted to the API's signal expression part, which
            // may be null.
            entity.SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(SignalExpressionParser.ParseExpression(signal));
        }
            
        if (filter != null)
        {
            // A query that fails to parse ends the request with 400 and the parser's error
            // messages joined by spaces.
            if (!QueryParser.TryParse(filter, out var query, out var queryErrors, out _))
                throw new BadRequestException("The query could not be parsed: " + string.Join(" ", queryErrors), HttpStatusCode.BadRequest);

            string? defaultHaving = null;

            // The Select lambda runs inside ToList, so defaultHaving is assigned before it is read
            // below. An unlabelled column is named by its position: the second column becomes
            // col2. A column with no aggregate is wrapped in first(...), so "select Name" yields
            // col1 = first(Name). This keeps every column aggregated over each time bucket.
            entity.Select = query.Select.Columns.Select((col, i) =>
            {
                var alias = col.Label ?? $"col{i+1}";
                var aggregate = AggregateOperationFinder.Find(col.Value).FirstOrDefault();
                var value = aggregate is null ?
                    $"first({SeqExpressionFormatter.Format(col.Value, false)})" :
                    SeqExpressionFormatter.Format(col.Value, false);

                // The default condition comes from the first column only. If that column is itself
                // a numeric aggregation, it becomes "alias > 0". If the column only contains an
                // aggregate, as in sum(X) / 2, or contains none, it becomes "alias is not null".
                if (i == 0)
                {
                    defaultHaving = (aggregate is not null && aggregate == col.Value && QueryLanguage.IsNumericAggregation(aggregate.OperatorName)) ?
                        $"{alias} > 0" :
                        $"{alias} is not null";
                }

                return new ColumnPart
                {
                    Value = value,
                    Label = alias
                };
            }).ToList();

            if (query.Where != null)
                entity.Where = SeqExpressionFormatter.Format(query.Where.Predicate, false);

            if (query.GroupBy != null)
            {
                // Only expression groupings are copied here; a time grouping is handled separately
                // as the alert's TimeGrouping.
                entity.GroupBy = query.GroupBy.Groupings.OfType<ExpressionGrouping>().Select(grouping => new GroupingColumnPart
                {
                    Value = SeqExpressionFormatter.Format(grouping.Value, false),
                    Label = grouping.Label,
                    IsCaseInsensitive = grouping.IgnoreCase,
                }).ToList();
            }

            var timeGrouping = query.GroupBy?.Groupings.OfType<TimeGrouping>().FirstOrDefault();
            // The time grouping is clamped to at least one minute. time(30s) becomes one minute
            // and time(5m) stays five minutes. With no time grouping, the lifted comparison with
            // null is false, so one minute is used.
            entity.TimeGrouping = (timeGrouping?.Interval.ToDuration() >= Duration.FromMinutes(1) ? timeGrouping!.Interval.ToDuration() : Duration.FromMinutes(1)).ToTimeSpanLossy();

            // An explicit having clause wins. Otherwise the derived default is used, which stays
            // null if the query selected no columns.
            if (query.Having != null)
                entity.Having = SeqExpressionFormatter.Format(query.Having.Predicate, false);
            else
                entity.Having = defaultHaving;
        }
        else
        {
            // With no query, the template counts events per one-minute bucket and fires whenever
            // that count is above zero.
            entity.Select.Add(new ColumnPart
            {
                Value = "count(*)",
                Label = "count"
            });
            entity.Having = "count > 0";
            entity.TimeGrouping = TimeSpan.FromMinutes(1);
        }
        
        return entity;
    }

    /// <summary>
    /// The Self link carries the current version, so an update that echoes it back can be checked
    /// for concurrent edits in ToExistingDocument. Activity is filled only when an activity
    /// document exists under the id derived from the alert id.
    /// </summary>
    protected override AlertEntity ToEntity(Alert document)
    {
        var entity = base.ToEntity(document);
        entity.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });
        entity.Title = document.Title;
        entity.Description = document.Description;
        entity.OwnerId = document.OwnerId;
        entity.IsProtected = document.IsProtected;
        entity.IsDisabled = document.IsDisabled;
        entity.SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.SignalExpression);
        entity.Where = document.Where;
        entity.GroupBy = MapToGroupingColumnParts(document.GroupBy).ToList();
        entity.TimeGrouping = document.TimeGrouping;
        entity.Select = MapToColumnParts(document.Select).ToList();
        entity.Having = document.Having;
        entity.NotificationLevel = document.NotificationLevel;
        entity.NotificationProperties = document.NotificationProperties.Select(p => new EventPropertyPart(p.Name, p.Value)).ToList();
        entity.NotificationChannels = MapToNotificationChannelParts(document.NotificationChannels).ToList();
        entity.SuppressionTime = document.SuppressionTime;

        if (DocumentSession.TryLoad<AlertActivity>(AlertActivity.ActivityIdForAlert(document.Id), out var activity))
            entity.Activity = MapToAlertActivityPart(activity);

        return entity;
    }

    /// <summary>
    /// Copies stored activity into the API part. LastCheckFailures stays null when absent. Each
    /// notification exposes only its associated app instance id, as HistoricalAppInstanceId.
    /// </summary>
    public static AlertActivityPart MapToAlertActivityPart(AlertActivity activity)
    {
        return new AlertActivityPart
        {
            LastCheck = activity.LastCheck,
            LastCheckTriggered = activity.LastCheckTriggered,
            LastCheckFailures = activity.LastCheckFailures?.ToList(),
            SuppressedUntil = activity.SuppressedUntil,

            TotalOccurrences = activity.TotalOccurrences,
            RecentOccurrences = activity.RecentOccurrences.Select(o => new AlertOccurrencePart
            {
                DetectedAt = o.DetectedAt,
                DetectedOverRange = new DateTimeRangePart(o.DetectedOverRange.Start, o.DetectedOverRange.End),
                NotificationLevel = o.NotificationLevel,
                Notifications = o.Notifications.Select(n => new AlertNotificationPart
                {
                    HistoricalAppInstanceId = n.UnsafeAssociatedAppInstanceId
                }).ToList()
            }).ToList(),
            RecentOccurrenceRanges = activity.RecentOccurrenceRanges.Select(o => new AlertOccurrenceRangePart
            {
                DetectedOverRange = new DateTimeRangePart(o.DetectedOverRange.Start, o.DetectedOverRange.End),
            }).ToList(),
            LastEarlierOccurrence = activity.LastEarlierOccurrence
        };
    }

    /// <summary>
    /// Checks ownership, protection, title, select columns and having before constructing the
    /// document. The constructor takes only the required fields; ToExistingDocument then repeats
    /// these checks and fills in everything else.
    /// </summary>
    protected override Alert ToNewDocument(AlertEntity entity)
    {
        if (entity.OwnerId != null &&
            !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new BadRequestException("Only shared or personal alerts can be created.", HttpStatusCode.Forbidden);
        }

        // Creating a protected alert needs the Project permission on top of the Write demanded by
        // the endpoint.
        if (entity.IsProtected &&
            !CurrentPrincipalHasPermission(Permission.Project))
        {
            throw new BadRequestException("Only administrators and project owners can create protected alerts.", HttpStatusCode.Forbidden);
        }

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A alert title is required.", HttpStatusCode.BadRequest);

        var selects = MapToColumns(entity.Select).ToList();
        if (selects.Count == 0)
            throw new BadRequestException("At least one `select` column must be specified.", HttpStatusCode.BadRequest);

        if (string.IsNullOrWhiteSpace(entity.Having))
            throw new BadRequestException("A alert `having` condition is required.", HttpStatusCode.BadRequest);

        // Only title, time grouping, select columns and having are passed here. The owner is set
        // so that the ownership checks in ToExistingDocument see the intended owner.
        var document = new Alert(
            Normalize(entity.Title)!,
            entity.TimeGrouping,
            selects,
            Normalize(entity.Having)!)
        {
            OwnerId = entity.OwnerId
        };

        ToExistingDocument(entity, document);
        return document;
    }
        
    /// <summary>
    /// Shared by create and update. It checks permissions, ownership, version and required fields,
    /// copies every field from the entity, rebuilds the notification channels, checks referenced
    /// signals, and finally validates the generated alert query. Any failure throws a
    /// BadRequestException carrying the HTTP status.
    /// </summary>
    protected override void ToExistingDocument(AlertEntity entity, Alert document)
    {
        // Without Project, both making an alert protected and editing one that is already
        // protected are rejected.
        if (!CurrentPrincipalHasPermission(Permission.Project))
        {
            if (entity.IsProtected)
                throw new BadRequestException("Only administrators and project owners can update protected alerts.", HttpStatusCode.Forbidden);

            if (document.IsProtected)
                throw new BadRequestException("The alert is protected and can be updated by administrators and project owners only.", HttpStatusCode.Forbidden);
        }

        // Either side failing gives 403: the requested owner is another user, or the stored alert
        // belongs to another user.
        if (entity.OwnerId != null &&
            !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase) ||
            document.OwnerId != null &&
            !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new BadRequestException("Only shared or personal alerts can be edited.", HttpStatusCode.Forbidden);
        }

        // A personal alert may become shared (entity owner null, stored owner set), but a shared
        // alert may not become personal.
        if (entity.OwnerId != null &&
            document.OwnerId == null)
        {
            throw new BadRequestException("Shared alerts cannot be converted into personal alerts. If this is necessary, create a personal clone of the alert and remove the shared copy.", HttpStatusCode.BadRequest);
        }

        var normalizedOwnerId = Normalize(entity.OwnerId);
        if (normalizedOwnerId != null)
        {
            RequireId<User>(normalizedOwnerId);
        }
        
        // Optimistic concurrency: with ?version=2 against a stored version 3, the request gets
        // 409. A missing, blank or non-numeric version skips the check.
        if (Request.Query.TryGetValue("version", out var v) &&
            !string.IsNullOrWhiteSpace(v) &&
            int.TryParse(v, out var version) &&
            version != document.Version)
        {
            throw new BadRequestException("The alert was edited by another user. Please undo and re-apply your changes.", HttpStatusCode.Conflict);
        }

        // Only a document with an id is bumped, so a document built by ToNewDocument without an id
        // keeps its initial version.
        if (document.Id != null)
            document.Version++;

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A alert title is required.", HttpStatusCode.BadRequest);

        var selects = MapToColumns(entity.Select).ToList();
        if (selects.Count == 0)
            throw new BadRequestException("At least one `select` column must be specified.", HttpStatusCode.BadRequest);

        if (string.IsNullOrWhiteSpace(entity.Having))
            throw new BadRequestException("A alert `having` condition is required.", HttpStatusCode.BadRequest);

        // Zero or negative groupings are rejected here; MakeTemplate always proposes at least one
        // minute.
        if (entity.TimeGrouping <= TimeSpan.Zero)
            throw new BadRequestException("A positive, nonzero time grouping is required.", HttpStatusCode.BadRequest);
            
        document.Title = entity.Title;
        document.Description = entity.Description;
        document.OwnerId = normalizedOwnerId;
        document.IsProtected = entity.IsProtected;
        document.IsDisabled = entity.IsDisabled;
        document.SignalExpression = SignalsController.MapToSignalExpressionOrNull(entity.SignalExpression);
        document.UpdateWhereClause(Normalize(entity.Where));
        document.GroupBy.Clear();
        foreach (var groupingColumn in MapToGroupingColumns(entity.GroupBy))
            document.GroupBy.Add(groupingColumn);
        document.TimeGrouping = entity.TimeGrouping;
        document.Select.Clear();
        foreach (var column in selects)
            document.Select.Add(column);
        document.Having = Normalize(entity.Having);
        document.SuppressionTime = entity.SuppressionTime;
        document.NotificationLevel = entity.NotificationLevel;
        document.NotificationProperties.Clear();

        // A null list of notification properties leaves the alert with none.
        foreach (var p in entity.NotificationProperties ?? [])
            document.NotificationProperties.Add(new EventProperty(p.Name) { Value = p.Value});
            
        // Each channel's previously stored overrides are captured by channel id before the list is
        // cleared, so MapToNotificationChannels can pass them to MapForStorage. Duplicate stored
        // channel ids would make ToDictionary throw.
        var previousSettingsByChannel = document.NotificationChannels.ToDictionary(kv => kv.Id, kv => kv.NotificationAppSettingOverrides);
        document.NotificationChannels.Clear();
        // The mapping lambda runs lazily as this loop enumerates it, so each channel's validation
        // happens here, one channel at a time.
        foreach (var channel in MapToNotificationChannels(previousSettingsByChannel, entity.NotificationChannels))
            document.NotificationChannels.Add(channel);
            
        // Note: doesn't check possible transitive references or ones that
        // are introduced by referencing a missing signal
        var allReferencedSignals = (document.SignalExpression?.ReferencedSignalIds ?? [])
            .Select(signalId => DocumentSession.TryLoad<Signal>(signalId, out var signal) ? signal : null)
            .Where(signal => signal != null)
            .Cast<Signal>()
            .ToArray();

        // Users can always add their own (personal) signals
        var notAccessible = allReferencedSignals.Where(signal => signal.IsPersonal() && !signal.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Referencing another user's personal signal is logged and rejected with 400. The message
        // lists the offending ids, pluralised, such as "The signals `a` and `b` are invalid."
        if(notAccessible.Any())
        {
            var ids = Language.List(notAccessible.Select(s => $"`{s.Id}`").ToArray());
            Log.Warning("Attempt to create an alert for another user's signal(s) {Disallowed}", notAccessible);
            throw new BadRequestException($"The {Language.Pluralize("signal", notAccessible.Length)} {ids} {Language.Is(notAccessible.Length)} is invalid.", HttpStatusCode.BadRequest);
        }
            
        // But they can't create a _shared_ alert since typically (unless the other users have changed permissions)
        // the shared alert would be un-runnable.
        if (document.IsShared())
        {
            // Unlike the check above, this rejects personal signals of any owner, including the
            // current user, and the message names them by title.
            var personalSignals = allReferencedSignals.Where(signal => signal.IsPersonal()).ToArray();
            if(personalSignals.Any())
            {
                var names = Language.List(personalSignals.Select(s => $"`{s.Title}`").ToArray());
                throw new BadRequestException($"The {Language.Pluralize("signal", personalSignals.Length)} {names} {Language.Is(personalSignals.Length)} personal and cannot be used in a shared alert.", HttpStatusCode.BadRequest);
            }
        }
            
        // The stored alert is turned into its SQL query and validated against a time range
        // starting now. Errors are joined into the 400 message.
        var queryExpression = AlertQueryBuilder.BuildAlertSqlQuery(document);
        if (!UserExpressionSyntax.IsValidQuery(queryExpression, new DateTimeRangeBounds(from: DateTime.UtcNow), out var queryErrors, out _))
        {
            throw new BadRequestException("The alert query is invalid. " + string.Join(" ", queryErrors), HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// A null list yields no columns and blank values are dropped. A request whose only column is "
    /// " therefore ends with the "at least one select column" error.
    /// </summary>
    static IEnumerable<Column> MapToColumns(IEnumerable<ColumnPart>? columnParts)
    {
        return (columnParts ?? Enumerable.Empty<ColumnPart>()).Where(c => !string.IsNullOrWhiteSpace(c.Value))
            .Select(p => new Column(Normalize(p.Value), Normalize(p.Label)));
    }
        
    static IEnumerable<ColumnPart> MapToColumnParts(IEnumerable<Column> columns)
    {
        return columns.Select(c => new ColumnPart
        {
            Value = c.Value,
            Label = c.Label
        });
    }
        
    /// <summary>
    /// Blank values are dropped before mapping, so the normalized value is non-null. Labels may be
    /// null.
    /// </summary>
    static IEnumerable<GroupingColumn> MapToGroupingColumns(IEnumerable<GroupingColumnPart>? columnParts)
    {
        return (columnParts ?? Enumerable.Empty<GroupingColumnPart>()).Where(c => !string.IsNullOrWhiteSpace(c.Value))
            .Select(p => new GroupingColumn(Normalize(p.Value)!, Normalize(p.Label), p.IsCaseInsensitive));
    }
        
    static IEnumerable<GroupingColumnPart> MapToGroupingColumnParts(IEnumerable<GroupingColumn> columns)
    {
        return columns.Select(c => new GroupingColumnPart
        {
            Value = c.Value,
            Label = c.Label,
            IsCaseInsensitive = c.IsCaseInsensitive
        });
    }
        
    /// <summary>
    /// Each channel part is checked in this order: the app instance must load; it needs
    /// AcceptDirectInvocation or the caller needs Project; its hosted app must be invocable; and
    /// the raw overrides must pass AppSettings validation. Failures give 400. A part without an id
    /// gets a new channel id.
    /// </summary>
    IEnumerable<NotificationChannel> MapToNotificationChannels(
        IReadOnlyDictionary<string, Dictionary<string, string>> previousSettingsByChannel,
        IEnumerable<NotificationChannelPart>? channels)
    {
        return (channels ?? []).Select(part =>
        {
            if (!DocumentSession.TryLoad<AppInstance>(part.NotificationAppInstanceId, out var appInstance))
                throw new BadRequestException("The notifying app associated with alert `"+part.NotificationAppInstanceId+"` could not be loaded.", HttpStatusCode.BadRequest);

            if (!appInstance.AcceptDirectInvocation && !CurrentPrincipalHasPermission(Permission.Project))
                throw new BadRequestException("Only administrators and project owners can send events to the notifying app instance `" + appInstance.Title + "` specified for the alert.", HttpStatusCode.BadRequest);
                
            var hostedApp = DocumentSession.Load<HostedApp>(appInstance.AppId);

            if (!AppCapabilities.CanInvoke(hostedApp.Capabilities))
                throw new BadRequestException("The notifying app `" + hostedApp.Name + " is an input and cannot be invoked.", HttpStatusCode.BadRequest);
                
            var raw = part.NotificationAppSettingOverrides ?? new Dictionary<string, string>();
                
            if (!AppSettings.AreValidUserProvidedOverrides(hostedApp, appInstance, raw, CurrentPrincipal, AuditLog, out var error))
                throw new BadRequestException(error, HttpStatusCode.BadRequest);
                
            var channelId = RequireId<NotificationChannel>(Normalize(part.Id) ??  NotificationChannel.NewId());
            previousSettingsByChannel.TryGetValue(channelId, out var previousSettings);
            var channel = new NotificationChannel(
                channelId: channelId,
                RequireId<AppInstance>(part.NotificationAppInstanceId))
            {
                NotificationMessage = Normalize(part.NotificationMessage),
                IncludeContributingEvents = part.IncludeContributingEvents,
                IncludedContributingEventLimit = part.IncludedContributingEventLimit
            };

            // Raw overrides are converted for storage with the portable encryption, given any
            // overrides previously stored under the same channel id.
            var stored = AppSettings.MapForStorage(_encryption.Value, hostedApp, raw, previousSettings, true);
            foreach (var (key, value) in stored)
                channel.NotificationAppSettingOverrides.Add(key, value);

            return channel;
        });
    }

    /// <summary>
    /// Loads the app instance and hosted app for every channel so that settings are masked for
    /// presentation before they are returned.
    /// </summary>
    IEnumerable<NotificationChannelPart> MapToNotificationChannelParts(
        IEnumerable<NotificationChannel> channels)
    {
        return channels.Select(channel =>
        {
            var appInstance = DocumentSession.Load<AppInstance>(channel.NotificationAppInstanceId);
            var appDescriptor = DocumentSession.Load<HostedApp>(appInstance.AppId);
            var maskedSettings = AppSettings.MapForPresentation(appDescriptor, channel.NotificationAppSettingOverrides);
            return new NotificationChannelPart
            {
                Id = channel.Id,
                NotificationAppInstanceId = channel.NotificationAppInstanceId,
                NotificationMessage = Normalize(channel.NotificationMessage),
                IncludeContributingEvents = channel.IncludeContributingEvents,
                IncludedContributingEventLimit = channel.IncludedContributingEventLimit,
                NotificationAppSettingOverrides = maskedSettings
            };
        });
    }

    /// <summary>
    /// Creation registers the alert with the processor using scheduled: true; updates below use
    /// scheduled: false.
    /// </summary>
    protected override void OnCreated(Alert document)
    {
        _alertProcessor.Value.UpdateActiveAlert(document, remove: false, scheduled: true);
    }

    protected override void OnUpdated(Alert document)
    {
        _alertProcessor.Value.UpdateActiveAlert(document, remove: false, scheduled: false);
    }

    /// <summary>
    /// Turns on auditing, so the base controller uses the three BeginAudit methods below.
    /// </summary>
    protected override bool CanAuditEntity => true;

    /// <summary>
    /// The whole document is attached to the audit entry, together with title, id and owner in the
    /// message.
    /// </summary>
    protected override AuditOperation BeginAuditCreate(Alert document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal,"Alert", "Create",
            add => add("Entity", document, true),
            "Creating alert {Title} with id {AlertId} for owner {OwnerId}", document.Title, document.Id, document.OwnerId);
    }

    /// <summary>
    /// Both the stored and the updated documents are attached, so the audit entry records exactly
    /// what changed.
    /// </summary>
    protected override AuditOperation BeginAuditUpdate(Alert before, Alert after)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "Alert", "Update",
            add =>
            {
                add("EntityBefore", before, true);
                add("EntityAfter", after, true);
            },
            "Updating alert with id {AlertId}", before.Id);
    }

    protected override AuditOperation BeginAuditRemove(Alert document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "Alert", "Remove",
            add => add("Entity", document, true),
            "Removing alert {Title} with id {AlertId}", document.Title, document.Id);
    }
}
