/*
 * Serves the alerts REST resource: listing, reading, creating, updating and removing alerts, plus
 * a prefilled template and a resource description. The generic entity controller base does the
 * request plumbing and calls the overrides here for loading, filtering, mapping and the hooks
 * around removal, creation and update. Every alert is either shared (null owner) or personal to
 * the user being acted for, and each path enforces that rule. Incoming entities go through
 * ToNewDocument, which builds a bare Alert and hands it to ToExistingDocument for full validation
 * and field copying. Stored alerts go back out through ToEntity. After a create or update, the
 * saved alert is passed to the alert processor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Seq.Api.Model;
using Seq.Api.Model.Alerting;
using Seq.Api.Model.Apps;
using Seq.Api.Model.LogEvents;
using Seq.Api.Model.Shared;
using Seq.Data;
using Seq.Data.Alerting;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Features.Alerting;
using Seq.Features.Apps;
using Seq.Features.Audit;
using Seq.Features.Encryption;
using Seq.Features.Installation;
using Seq.Features.Installation.Definitions;
using Seq.Features.Signals;
using Seq.Web.Security;
using Seq.Engine;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Formatting;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Analysis;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Queries.Parser;
using Seq.Engine.Time;
using Seq.Engine.Util;
using DataSource = Seq.Api.Model.Shared.DataSource;
using Column = Seq.Data.Shared.Column;
using CrossJoinLateral = Seq.Data.Shared.CrossJoinLateral;

namespace Seq.Web.Api;

[Route("api/alerts")]
class AlertsController : EntityResourceController<AlertEntity, Alert>
{
    /// <summary>
    /// Resolved only on first Value access, which happens in OnCreated and OnUpdated.
    /// </summary>
    readonly Lazy<AlertProcessor> _alertProcessor;
    /// <summary>
    /// Used only when notification setting overrides are mapped for storage in
    /// MapToNotificationChannels.
    /// </summary>
    readonly Lazy<IPortableEncryption> _encryption;
    
    public AlertsController(Lazy<AlertProcessor> alertProcessor, Lazy<IPortableEncryption> encryption)
    {
        _alertProcessor = alertProcessor;
        _encryption = encryption;
    }

    /// <summary>
    /// Adds URI templates for single items, the owner/shared filtered list and the template route
    /// to the links the base class describes.
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();
        group.Links["Item"] = Qualify("/{id}{?version}");
        group.Links["Items"] = Qualify("/{?ownerId,shared}");
        group.Links["Template"] = Qualify("/template{?signal,q}");
        return group;
    }

    /// <summary>
    /// The Verify rule is enforced by the Items override, which rejects unfiltered requests and
    /// requests for another user's alerts.
    /// </summary>
    [HttpGet, Route("")]
    [Demand(Permission.Read, Verify = "Users can only read shared alerts, and those that they own.")]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpPost, Route("")]
    [Demand(
        Permission.Write,
        Verify = "Users can only create shared alerts or personally owned ones. The additional `" +
                 nameof(Permission.Project) + "` permission is required to create protected alerts."
    )]
    public Task<IActionResult> Create()
    {
        return CreateEntityAsync();
    }

    /// <summary>
    /// The Verify rule is enforced by the LoadSingle override.
    /// </summary>
    [HttpGet, Route("{id}")]
    [Demand(Permission.Read, Verify = "Users can only read shared alerts, and those that they own.")]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpPut, Route("{id}")]
    [Demand(
        Permission.Write,
        Verify = "Users can only update shared alerts and those that they own. The additional `" +
                 nameof(Permission.Project) + "` permission is required to update protected alerts."
    )]
    public Task<IActionResult> Update(string id)
    {
        return UpdateEntityAsync(id);
    }

    [HttpDelete, Route("{id}")]
    [Demand(
        Permission.Write,
        Verify = "Users can only remove shared alerts and those that they own. The additional `" +
                 nameof(Permission.Project) + "` permission is required to remove protected alerts."
    )]
    public IActionResult Remove(string id)
    {
        return RemoveEntity(id);
    }

    /// <summary>
    /// Only Write is demanded, because the template is the starting point for a create.
    /// </summary>
    [HttpGet, Route("template")]
    [Demand(Permission.Write)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    /// <summary>
    /// Public, so the resource description can be fetched without a signed-in principal.
    /// </summary>
    [HttpGet, Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    /// <summary>
    /// Runs only after the base load succeeds. A personal alert owned by anyone other than the user
    /// being acted for gives 403 instead of being returned. Owner ids are compared
    /// case-insensitively, and shared alerts (null owner) always pass.
    /// </summary>
    protected override bool LoadSingle(string id, out Alert document)
    {
        if (!base.LoadSingle(id, out document))
            return false;
        
        if (document.OwnerId != null &&
            !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException($"Only shared or personal alerts are available.", System.Net.HttpStatusCode.Forbidden);

        return true;
    }

    protected override IEnumerable<Alert> Items()
    {
        var ownerId = NormalizedStringQuery("ownerId");
        var shared = DefaultedBoolQuery("shared");

        // At least one of ownerId or shared must be given; the list is never the full unfiltered
        // set. A supplied ownerId must name an existing user and must match the caller.
        if (ownerId == null && !shared)
            throw new BadRequestException("Only shared or personal alerts can be requested.");

        // A supplied owner id filters by owner. Shared alerts are added when the shared flag is
        // set.
        var includeOwner = !string.IsNullOrEmpty(ownerId);
        
        // An owner id that names no user fails here, before the ownership comparison below.
        if (includeOwner)
            RequireId<User>(ownerId);

        if (includeOwner && !ownerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal alerts can be requested.", System.Net.HttpStatusCode.Forbidden);
            
        // Worked cases: shared=true with no owner returns only null-owner alerts; ownerId equal to
        // the caller with shared=true returns the caller's alerts plus the shared ones; ownerId
        // equal to the caller alone returns only the caller's personal alerts.
        return base.Items().Where(w => (includeOwner && ownerId.Equals(w.OwnerId, StringComparison.OrdinalIgnoreCase)) || (shared && w.OwnerId == null));
    }

    /// <summary>
    /// The protection check runs before the ownership check. A protected alert needs Project
    /// permission even when it is shared or the caller's own.
    /// </summary>
    protected override void OnRemoving(Alert document)
    {
        if (document.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException($"Only users with the `{nameof(Permission.Project)}` permission (Project Owner, Organization Owner, or Administrator roles) can remove protected alerts.", System.Net.HttpStatusCode.Forbidden);

        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException($"Only shared or personal alerts can be removed.", System.Net.HttpStatusCode.Forbidden);
    }

    /// <summary>
    /// Builds an unsaved alert for the client to edit. The optional q parameter supplies a query to
    /// copy from, and the optional signal parameter supplies a signal filter. The owner defaults to
    /// the caller when the principal is a User; otherwise it is null, which makes the alert shared.
    /// </summary>
    protected override AlertEntity MakeTemplate()
    {
        var initialSignalText = NormalizedStringQuery("signal");
        var initialQuery = NormalizedStringQuery("q");
        var entity = base.MakeTemplate();
        
        entity.Title = "New Alert";
        entity.OwnerId = (CurrentPrincipal as User)?.Id;
        entity.NotificationLevel = LogEventLevel.Warning;
        entity.Select = new List<ColumnPart>();
        entity.Joins = new List<JoinPart>();

        if (initialQuery != null)
        {
            // If an initial query is provided, the template is populated from it.
            if (!QueryParser.TryParse(initialQuery, out var parsedQuery, out var errors, out var unparsed))
                throw new BadRequestException("The query could not be parsed: " + string.Join<string>(" ", errors));

            // A Series schema maps to Series. Any other schema, or a query with no From clause,
            // falls back to Stream.
            entity.DataSource = parsedQuery.From?.Schema switch
            {
                StorageSchema.Series => DataSource.Series,
                _ => DataSource.Stream
            };
            // Join calls are turned back into text. With no From clause the list is empty rather
            // than null.
            entity.Joins = parsedQuery.From?.Joins
                               .Select(join => new JoinPart
                                {
                                    Kind = JoinKind.CrossJoinLateral,
                                    SetFunctionCall = SeqExpressionFormatter.Format(join.SetFunctionCall),
                                    Alias = join.Alias
                                })
                               .ToList() ??
                           [];
                
            // Set only while mapping the first column, and used at the end only when the query has
            // no having clause. If the first column is itself a numeric aggregation labeled n, the
            // default is "n > 0". A plain first column such as Message gets the label col1, so the
            // default is "col1 is not null".
            string? defaultHaving = null;
            
            entity.Select = parsedQuery.Select.Columns
                .Select((col, i) =>
                {
                    // Unlabeled columns are named by position. For example, a third unlabeled
                    // column becomes col3, and that label is what the default having condition
                    // refers to.
                    var label = col.Label ?? $"col{i + 1}";
                    
                    // Takes the first aggregate operation found anywhere inside the column
                    // expression, or null if there is none. Reference equality with col.Value
                    // below means the whole column is that aggregate.
                    var aggregateOperation = AggregateOperationFinder.Find(col.Value).FirstOrDefault();
                    
                    var value = aggregateOperation == null
                        // Enforce usage of `first()` to satisfy the query checker, which requires all select columns
                        // to be grouped or aggregated.
                        ? "first(" + SeqExpressionFormatter.Format(col.Value) + ")"
                        : SeqExpressionFormatter.Format(col.Value);

                    // This isn't an automated query.. just decent predefined defaults for constructing an alert from
                    // a base query.
                    if (i == 0)
                        defaultHaving = aggregateOperation == col.Value && QueryLanguage.IsNumericAggregation(aggregateOperation.OperatorName)
                            ? $"{label} > 0"
                            : $"{label} is not null";

                    return new ColumnPart()
                    {
                        Value = value,
                        Label = label,
                    };
                })
                .ToList();
                
            // The where predicate is stored as reformatted text rather than the user's original
            // spelling.
            if (parsedQuery.Where != null)
                entity.Where = SeqExpressionFormatter.Format(parsedQuery.Where.Predicate);

            if (parsedQuery.GroupBy != null)
            {
                // Only expression groupings become group-by columns. A time grouping is pulled out
                // separately below into TimeGrouping.
                entity.GroupBy = parsedQuery.GroupBy.Groupings
                    .OfType<ExpressionGrouping>()
                    .Select(grouping => new GroupingColumnPart
                    {
                        Value = SeqExpressionFormatter.Format(grouping.Value),
                        Label = grouping.Label,
                        IsCaseInsensitive = grouping.IgnoreCase,
                    })
                    .ToList();
            }

            var timeGrouping = parsedQuery.GroupBy?.Groupings.OfType<TimeGrouping>().FirstOrDefault();
            // The bucket size never goes below one minute. For example, time(30s) becomes 1
            // minute, time(5m) stays 5 minutes, and no time grouping gives 1 minute.
            entity.TimeGrouping = timeGrouping != null && timeGrouping.Interval.ToDuration() >= Duration.FromMinutes(1)
                ? timeGrouping.Interval.ToDuration().ToTimeSpanLossy()
                : Duration.FromMinutes(1).ToTimeSpanLossy();

            entity.Having = parsedQuery.Having != null ? SeqExpressionFormatter.Format(parsedQuery.Having.Predicate) : defaultHaving;
        }
        else
        {
            // Without a query, the template counts all events per one-minute bucket and fires when
            // the count is above zero. DataSource keeps whatever the base template set.
            entity.Select.Add(new ColumnPart { Value = "count(*)", Label = "count" });
            entity.Having = "count > 0";
            entity.TimeGrouping = TimeSpan.FromMinutes(1);
        }

        // A signal applies only to stream alerts. On a series template the signal parameter is
        // ignored, matching ToExistingDocument, which drops the signal for non-stream alerts.
        if (initialSignalText != null && entity.DataSource == DataSource.Stream)
        {
            entity.SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(SignalExpressionParser.ParseExpression(initialSignalText));
        }

        return entity;
    }

    /// <summary>
    /// Copies the stored alert onto the API shape, converting enums, joins, columns, channels and
    /// the signal expression. Activity is filled only when an activity record exists under the id
    /// derived from the alert id. The Self link carries the version so that a later update can send
    /// it back.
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
        entity.DataSource = MapToEntityDataSource(document.DataSource);
        entity.Joins = MapToEntityJoins(document.Joins);
        entity.Where = document.Where;
        entity.GroupBy = MapToGroupingColumnParts(document.GroupBy).ToList();
        entity.TimeGrouping = document.TimeGrouping;
        entity.Select = MapToColumnParts(document.Select).ToList();
        entity.Having = document.Having;
        // The enum cast converts by numeric value, so both level enums must keep matching values.
        entity.NotificationLevel = (Seq.Api.Model.LogEvents.LogEventLevel)document.NotificationLevel;
        entity.NotificationProperties = document.NotificationProperties.Select(p => new EventPropertyPart(p.Name, p.Value)).ToList();
        // Each channel's instance and app are loaded here so that setting overrides can be shown
        // in presentation form.
        entity.NotificationChannels = MapToNotificationChannelParts(document.NotificationChannels).ToList();

        entity.SuppressionTime = document.SuppressionTime;

        if (DocumentSession.TryLoad<AlertActivity>(AlertActivity.ActivityIdForAlert(document.Id), out var activity))
        {
            entity.Activity = MapToAlertActivityPart(activity);
        }

        return entity;
    }
    
    /// <summary>
    /// Every stored join is presented as a cross join lateral; the stored type has no other kind.
    /// </summary>
    List<JoinPart> MapToEntityJoins(List<CrossJoinLateral> documentJoins)
    {
        return documentJoins
            .Select(join => new JoinPart
            {
                Kind = JoinKind.CrossJoinLateral,
                SetFunctionCall = join.SetFunctionCall,
                Alias = join.Alias
            })
            .ToList();
    }

    /// <summary>
    /// An undefined stored value throws ArgumentOutOfRangeException rather than a bad-request
    /// error.
    /// </summary>
    static DataSource MapToEntityDataSource(Seq.Data.Shared.DataSource documentDataSource)
    {
        return documentDataSource switch
        {
            Seq.Data.Shared.DataSource.Stream => DataSource.Stream,
            Seq.Data.Shared.DataSource.Series => DataSource.Series,
            _ => throw new ArgumentOutOfRangeException(nameof(documentDataSource), documentDataSource, "Invalid data source.")
        };
    }
    
    /// <summary>
    /// Public and static, so it can be used outside this controller. Failures are copied only when
    /// present, so a null list stays null. Each notification shows only its historical app instance
    /// id.
    /// </summary>
    public static AlertActivityPart MapToAlertActivityPart(AlertActivity activity)
    {
        return new AlertActivityPart()
        {
            LastCheck = activity.LastCheck,
            LastCheckTriggered = activity.LastCheckTriggered,
            LastCheckFailures = activity.LastCheckFailures?.ToList(),
            SuppressedUntil = activity.SuppressedUntil,
            TotalOccurrences = activity.TotalOccurrences,
            RecentOccurrences = activity
                .RecentOccurrences
                .Select(o => new AlertOccurrencePart
                {
                    DetectedAt = o.DetectedAt,
                    DetectedOverRange = new DateTimeRangePart(o.DetectedOverRange.Start, o.DetectedOverRange.End),
                    NotificationLevel = (Seq.Api.Model.LogEvents.LogEventLevel)o.NotificationLevel,
                    Notifications = o.Notifications.Select(n => new AlertNotificationPart
                    {
                        HistoricalAppInstanceId = n.UnsafeAssociatedAppInstanceId,
                    }).ToList(),
                })
                .ToList(),
            RecentOccurrenceRanges = activity
                .RecentOccurrenceRanges
                .Select(o => new AlertOccurrenceRangePart
                {
                    DetectedOverRange = new DateTimeRangePart(o.DetectedOverRange.Start, o.DetectedOverRange.End),
                })
                .ToList(),
            LastEarlierOccurrence = activity.LastEarlierOccurrence,
        };
    }

    /// <summary>
    /// Checks ownership, protection, title, columns and having before constructing the Alert,
    /// because the constructor needs a title, columns and having. Joins start empty, and
    /// ToExistingDocument then repeats the checks, adds the time grouping check and copies every
    /// field including joins.
    /// </summary>
    protected override Alert ToNewDocument(AlertEntity entity)
    {
        if (entity.OwnerId != null &&
            !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException($"Only shared or personal alerts can be created.", System.Net.HttpStatusCode.Forbidden);

        if (entity.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException($"Only users with the `{nameof(Permission.Project)}` permission (Project Owner, Organization Owner, or Administrator roles) can create protected alerts.", System.Net.HttpStatusCode.Forbidden);

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A alert title is required.");

        var columns = MapToColumns(entity.Select).ToList();
        if (columns.Count == 0)
            throw new BadRequestException("At least one `select` column must be specified.");

        if (string.IsNullOrWhiteSpace(entity.Having))
            throw new BadRequestException("A alert `having` condition is required.");

        // The Normalize results are marked non-null because blank title and having values were
        // rejected just above.
        var document = new Alert(Normalize(entity.Title)!, entity.TimeGrouping, columns, Normalize(entity.Having)!, MapToDataSource(entity.DataSource), Array.Empty<CrossJoinLateral>())
        {
            OwnerId = entity.OwnerId
        };
        ToExistingDocument(entity, document);
        return document;
    }

    protected override void ToExistingDocument(AlertEntity entity, Alert document)
    {
        // Without Project permission, neither the incoming nor the stored alert may be protected.
        // Such users therefore cannot set protection or edit an alert that already has it.
        if (!CurrentPrincipalHasPermission(Permission.Project))
        {
            if (entity.IsProtected)
                throw new BadRequestException($"Only users with the `{nameof(Permission.Project)}` permission (Project Owner, Organization Owner, or Administrator roles) can update protected alerts.", System.Net.HttpStatusCode.Forbidden);
        
            if (document.IsProtected)
                throw new BadRequestException($"The alert is protected and can be updated by users with the `{nameof(Permission.Project)}` permission (Project Owner, Organization Owner, or Administrator roles) only.", System.Net.HttpStatusCode.Forbidden);
        }
        
        // Both the requested owner and the stored owner must be null or the user being acted for.
        // This blocks editing another user's alert and also blocks handing an alert to someone
        // else.
        if ((entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)) ||
            (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)))
            throw new BadRequestException($"Only shared or personal alerts can be edited.", System.Net.HttpStatusCode.Forbidden);

        // Personal to shared is allowed here, subject to the next check. Shared to personal is
        // refused.
        if (entity.OwnerId != null && document.OwnerId == null)
            throw new BadRequestException($"Shared alerts cannot be converted into personal alerts. If this is necessary, create a personal clone of the alert and remove the shared copy.", System.Net.HttpStatusCode.BadRequest);
        
        // Any save that leaves the owner null is refused for principals with a view filter
        // applied, whether the alert is new or existing.
        if (entity.OwnerId == null && PermissionsCache.IsViewFilterApplied(CurrentPrincipal, out _))
            throw new BadRequestException("Only users with unrestricted access can create or update shared alerts.", System.Net.HttpStatusCode.Forbidden);
        
        var normalizedOwnerId = Normalize(entity.OwnerId);
        if (normalizedOwnerId != null)
            RequireId<User>(normalizedOwnerId); // Validates the passed in value
        
        // Optimistic concurrency: the version query value is optional and ignored when it is not
        // an integer. For example, version=3 against a stored version 4 gives 409 Conflict.
        var requestedVersion = Request.Query["version"];
        if (!string.IsNullOrWhiteSpace(requestedVersion) && 
            int.TryParse(requestedVersion, out int documentVersion) && 
            documentVersion != document.Version)
            throw new BadRequestException(
                $"The alert was edited by another user. Please undo and re-apply your changes.",
                System.Net.HttpStatusCode.Conflict);

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A alert title is required.");

        var columns = MapToColumns(entity.Select).ToList();
        if (columns.Count == 0)
            throw new BadRequestException("At least one `select` column must be specified.");

        if (string.IsNullOrWhiteSpace(entity.Having))
            throw new BadRequestException("A alert `having` condition is required.");

        // A zero or negative grouping, such as TimeSpan.Zero, is rejected. Only the template path
        // floors values at one minute.
        if (entity.TimeGrouping <= TimeSpan.Zero)
            throw new BadRequestException("A positive, nonzero time grouping is required.");

        document.Title = entity.Title;
        document.Description = entity.Description;
        document.OwnerId = normalizedOwnerId;
        document.IsProtected = entity.IsProtected;
        document.IsDisabled = entity.IsDisabled;
        // The signal expression is kept only for stream alerts and is cleared for series alerts.
        document.SignalExpression = entity.DataSource == DataSource.Stream ? SignalsController.MapToSignalExpressionOrNull(entity.SignalExpression) : null;
        document.DataSource = MapToDataSource(entity.DataSource);
        document.Joins = MapToCrossJoinLaterals(entity.Joins);
        document.UpdateWhereClause(Normalize(entity.Where));
        // GroupBy and Select are cleared and refilled in place rather than replaced.
        document.GroupBy.Clear();
        foreach (var col in MapToGroupingColumns(entity.GroupBy))
            document.GroupBy.Add(col);
        document.TimeGrouping = entity.TimeGrouping;
        document.Select.Clear();
        foreach (var col in columns)
            document.Select.Add(col);
        document.Having = Normalize(entity.Having)!;
        document.SuppressionTime = entity.SuppressionTime;
        document.NotificationLevel = (Serilog.Events.LogEventLevel)entity.NotificationLevel;

        document.NotificationProperties.Clear();
        foreach (var eventProperty in entity.NotificationProperties ?? Enumerable.Empty<EventPropertyPart>())
            document.NotificationProperties.Add(new EventProperty(eventProperty.Name) { Value = eventProperty.Value });

        // The existing overrides are captured by channel id before the channel list is cleared, so
        // that MapToNotificationChannels can carry them forward.
        var previousSettingsByChannel = (document.NotificationChannels ?? [])
            .ToDictionary(kv => kv.Id, kv => kv.NotificationAppSettingOverrides);

        document.NotificationChannels.Clear();
        // The mapping is lazy, so each channel's loads and checks run inside this loop. A failing
        // channel throws after earlier channels have already been added.
        foreach (var notificationChannel in MapToNotificationChannels(previousSettingsByChannel, entity.NotificationChannels, document.DataSource))
            document.NotificationChannels.Add(notificationChannel);

        // Referenced signal ids that do not load are dropped here rather than reported.
        var referencedSignals = document.SignalExpression?.ReferencedSignalIds
            .Select(LoadPotentialSignal)
            .Where(signal => signal != null)
            .Cast<Seq.Data.Signals.Signal>()
            .ToArray() ?? [];

        // Another user's personal signals give a 400 and a logged warning, and the message names
        // them by id.
        var disallowedSignals = referencedSignals.Where(IsSignalPersonalAndNotOwnedByCurrentUser).ToArray();
        if (disallowedSignals.Any())
        {
            var disallowedList = Language.List(disallowedSignals.Select(s => "`" + s.Id + "`").ToArray());
            Log.Warning("Attempt to create an alert for another user's signal(s) {Disallowed}", disallowedSignals);
            throw new BadRequestException($"The {Language.Pluralize("signal", disallowedSignals.Length)} {disallowedList} {Language.Is(disallowedSignals.Length)} invalid.");
        }

        // A shared alert may not use any personal signal, even one the caller owns. The message
        // names those signals by title.
        if (document.IsShared())
        {
            var personalSignals = referencedSignals.Where(signal => signal.IsPersonal()).ToArray();
            if (personalSignals.Any())
            {
                var personalSignalsList = Language.List(personalSignals.Select(s => "`" + s.Title + "`").ToArray());
                throw new BadRequestException($"The {Language.Pluralize("signal", personalSignals.Length)} {personalSignalsList} {Language.Is(personalSignals.Length)} personal and cannot be used in a shared alert.");
            }
        }

        // Last check: the whole alert is turned into a query and validated against a range that
        // starts now and has no end. Errors are returned as a 400.
        var query = AlertQueryBuilder.BuildAlertSqlQuery(document);
        if (!UserExpressionSyntax.IsValidQuery(query, new DateTimeRangeBounds(DateTime.UtcNow, null), out var errors, out var unparsed))
            throw new BadRequestException("The alert query is invalid. " + string.Join<string>(" ", errors));
    }

    /// <summary>
    /// Columns with blank values are dropped, so a select list of only blank values fails the "at
    /// least one column" check.
    /// </summary>
    static IEnumerable<Column> MapToColumns(IEnumerable<ColumnPart> columnParts)
    {
        return (columnParts ?? Enumerable.Empty<ColumnPart>())
            .Where(c => !string.IsNullOrWhiteSpace(c.Value))
            .Select(p => new Column(Normalize(p.Value)!, Normalize(p.Label)));
    }

    static IEnumerable<ColumnPart> MapToColumnParts(IEnumerable<Column> columns)
    {
        return columns.Select(c => new ColumnPart { Value = c.Value, Label = c.Label });
    }

    /// <summary>
    /// Grouping columns with blank values are dropped in the same way. Labels are normalized and
    /// may end up null.
    /// </summary>
    static IEnumerable<GroupingColumn> MapToGroupingColumns(IEnumerable<GroupingColumnPart> columnParts)
    {
        return (columnParts ?? Enumerable.Empty<GroupingColumnPart>())
            .Where(c => !string.IsNullOrWhiteSpace(c.Value))
            .Select(p => new GroupingColumn(Normalize(p.Value)!, Normalize(p.Label), p.IsCaseInsensitive));
    }

    static IEnumerable<GroupingColumnPart> MapToGroupingColumnParts(IEnumerable<GroupingColumn> columns)
    {
        return columns.Select(c => new GroupingColumnPart { Value = c.Value, Label = c.Label, IsCaseInsensitive = c.IsCaseInsensitive });
    }

    /// <summary>
    /// For each submitted channel, the app instance must load, must allow direct invocation or the
    /// caller must have Project permission, must belong to an invokable app, and must have valid
    /// overrides. Contributing events and their limit apply only to stream alerts.
    /// </summary>
    IEnumerable<NotificationChannel> MapToNotificationChannels(IReadOnlyDictionary<string, Dictionary<string, string>> previousSettingsByChannel, IEnumerable<NotificationChannelPart> channels, Seq.Data.Shared.DataSource dataSource)
    {
        return (channels ?? Enumerable.Empty<NotificationChannelPart>())
            .Select(part =>
            {
                if (!DocumentSession.TryLoad<Seq.Data.Apps.AppInstance>(part.NotificationAppInstanceId, out var appInstance))
                    throw new BadRequestException("The notifying app associated with alert `" + part.NotificationAppInstanceId + "` could not be loaded.", System.Net.HttpStatusCode.BadRequest);

                // This permission failure returns 400, not 403.
                if (!appInstance.AcceptDirectInvocation && !CurrentPrincipalHasPermission(Permission.Project))
                    throw new BadRequestException($"Only users with the `{nameof(Permission.Project)}` permission (Project Owner, Organization Owner, or Administrator roles) can send events to the notifying app instance `" + appInstance.Title + "` specified for the alert.", System.Net.HttpStatusCode.BadRequest);

                var app = DocumentSession.Load<Seq.Data.Apps.HostedApp>(appInstance.AppId);
                if (!AppCapabilities.CanInvoke(app.Capabilities))
                    throw new BadRequestException("The notifying app `" + app.Name + " is an input and cannot be invoked.", System.Net.HttpStatusCode.BadRequest);

                var specifiedOverrides = part.NotificationAppSettingOverrides ?? [];
                if (!AppSettings.AreValidUserProvidedOverrides(app, appInstance, specifiedOverrides, CurrentPrincipal, AuditLog, out var sanitizeError))
                    throw new BadRequestException(sanitizeError, System.Net.HttpStatusCode.BadRequest);
                
                // A blank id gets a newly generated channel id. A new id finds no previous
                // overrides, so nothing is carried forward for it.
                var id = RequireId<NotificationChannel>(Normalize(part.Id) ?? NotificationChannel.NewId());
                previousSettingsByChannel.TryGetValue(id, out var previousOverrides);
                
                var result = new NotificationChannel(id, RequireId<Seq.Data.Apps.AppInstance>(part.NotificationAppInstanceId))
                {
                    NotificationMessage = Normalize(part.NotificationMessage),
                    IncludeContributingEvents = dataSource == Seq.Data.Shared.DataSource.Stream && part.IncludeContributingEvents,
                    IncludedContributingEventLimit = dataSource != Seq.Data.Shared.DataSource.Stream
                        ? null
                        : part.IncludedContributingEventLimit
                };
                // Overrides are mapped for storage with the encryption service and the earlier
                // values, so stored settings can be carried forward.
                var overrides = AppSettings.MapForStorage(_encryption.Value, app, specifiedOverrides, previousOverrides);
                // Each stored override is copied onto the new channel.
                foreach (var kv in overrides)
                    result.NotificationAppSettingOverrides.Add(kv.Key, kv.Value);
                
                return result;
            });
    }

    /// <summary>
    /// Loads each channel's app instance and app to present the stored overrides. These are plain
    /// loads, not TryLoad.
    /// </summary>
    IEnumerable<NotificationChannelPart> MapToNotificationChannelParts(IEnumerable<NotificationChannel> channels)
    {
        return channels.Select(channel =>
        {
            var appInstance = DocumentSession.Load<Seq.Data.Apps.AppInstance>(channel.NotificationAppInstanceId);
            var app = DocumentSession.Load<Seq.Data.Apps.HostedApp>(appInstance.AppId);

            var overrideSettings = AppSettings.MapForPresentation(app, channel.NotificationAppSettingOverrides);
            
            return new NotificationChannelPart
            {
                Id = channel.Id,
                NotificationAppInstanceId = channel.NotificationAppInstanceId,
                NotificationMessage = Normalize(channel.NotificationMessage),
                IncludeContributingEvents = channel.IncludeContributingEvents,
                IncludedContributingEventLimit = channel.IncludedContributingEventLimit,
                NotificationAppSettingOverrides = overrideSettings,
            };
        });
    }
    
    /// <summary>
    /// Converts the API data source to the stored one. An undefined value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    Seq.Data.Shared.DataSource MapToDataSource(Seq.Api.Model.Shared.DataSource entityDataSource)
    {
        return entityDataSource switch
        {
            DataSource.Stream => Seq.Data.Shared.DataSource.Stream,
            DataSource.Series => Seq.Data.Shared.DataSource.Series,
            _ => throw new ArgumentOutOfRangeException(nameof(entityDataSource), entityDataSource, "Invalid data source.")
        };
    }
    
    /// <summary>
    /// Only cross join lateral is accepted. Any other kind gives a 400 naming that kind.
    /// </summary>
    List<CrossJoinLateral> MapToCrossJoinLaterals(List<JoinPart> entityJoins)
    {
        return entityJoins
            .Select(join =>
            {
                if (join.Kind != JoinKind.CrossJoinLateral)
                    throw new BadRequestException($"Unrecognized join kind `{join.Kind}`.");
                
                return new CrossJoinLateral
                {
                    SetFunctionCall = join.SetFunctionCall,
                    Alias = join.Alias
                };
            })
            .ToList();
    }

    /// <summary>
    /// A new alert asks the processor for immediate scheduling.
    /// </summary>
    protected override void OnCreated(Alert document)
    {
        _alertProcessor.Value.UpdateActiveAlert(document, scheduleImmediately: true);
    }

    protected override void OnUpdated(Alert document)
    {
        // An update passes scheduleImmediately false.
        _alertProcessor.Value.UpdateActiveAlert(document, scheduleImmediately: false);
    }

    /// <summary>
    /// Turns on auditing. The Begin methods below give each operation its name, structured payload
    /// and message.
    /// </summary>
    protected override bool CanAuditEntity { get { return true; } }

    protected override AuditOperation BeginAuditCreate(Alert document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, nameof(Alert), "Create",
            add => add("Entity", document, true),
            "Creating alert {Title} with id {AlertId} for owner {OwnerId}",
            document.Title, document.Id, document.OwnerId);
    }

    protected override AuditOperation BeginAuditUpdate(Alert before, Alert after)
    {
        // Both the before and after snapshots are recorded, so the audit entry shows the full
        // change.
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, nameof(Alert), "Update",
            add =>
            {
                add("EntityBefore", before, true);
                add("EntityAfter", after, true);
            },
            "Updating alert with id {AlertId}",
            before.Id);
    }

    protected override AuditOperation BeginAuditRemove(Alert document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, nameof(Alert), "Remove",
            add => add("Entity", document, true),
            "Removing alert {Title} with id {AlertId}",
            document.Title, document.Id);
    }

    /// <summary>
    /// Returns null when the id does not load; the caller filters those out.
    /// </summary>
    Seq.Data.Signals.Signal? LoadPotentialSignal(string signalId)
    {
        return DocumentSession.TryLoad<Seq.Data.Signals.Signal>(signalId, out var signal) ? signal : null;
    }

    /// <summary>
    /// The owner id is used only once IsPersonal returns true, and it is compared
    /// case-insensitively with the user being acted for.
    /// </summary>
    bool IsSignalPersonalAndNotOwnedByCurrentUser(Seq.Data.Signals.Signal signal)
    {
        return signal.IsPersonal() && !signal.OwnerId!.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase);
    }
}
