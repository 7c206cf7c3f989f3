/*
 * Serves the HTTP API for dashboards: listing, reading, creating, updating and removing them, plus
 * a helper that turns a query string into chart query parts. Shared logic in the base controller
 * calls the overrides here to load documents, filter lists, map between stored documents and API
 * entities, and write audit records. Each access check compares the dashboard's OwnerId with the
 * caller's OnBehalfOfUserId, ignoring case. A null owner means the dashboard is shared, and
 * protected dashboards need the `Project` permission. Updates rebuild every chart and query from
 * the request and reject shared dashboards that reference personal signals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Data;

namespace Seq.Web.Api
{
    /// <summary>
    /// Controller for the dashboards route; the Verify text on each action describes the checks
    /// done by the overrides further down.
    /// </summary>
    [Route("api/dashboards")]
    sealed class DashboardsController : EntityResourceController<Seq.Api.Model.Dashboarding.DashboardEntity, Data.Dashboarding.Dashboard>
    {
        /// <summary>
        /// Swaps the base Item and Items link templates for ones that list the query parameters
        /// this controller reads: version and partial for single items, and ownerId, shared and
        /// partial for lists. It also adds the template for the query parser action.
        /// </summary>
        protected override Seq.Api.Model.ResourceGroup DescribeResourceGroup()
        {
            var resources = base.DescribeResourceGroup();

            // The base entries are removed before adding so that only the versions with the extra
            // parameters remain under these names.
            resources.Links.Remove("Items");
            resources.Links.Remove("Item");

            resources.Links.Add("Item", Qualify("/{id}{?version,partial}"));
            resources.Links.Add("Items", Qualify("/{?ownerId,shared,partial}"));
            resources.Links.Add("QueryTemplate", Qualify("/query/template{?q}"));

            return resources;
        }

        /// <summary>
        /// The read rule in Verify is enforced by the Items override, which filters lists, and by
        /// LoadSingle, which rejects other users' personal dashboards.
        /// </summary>
        [HttpGet, Route(""), Seq.Web.Security.Demand(Data.Security.Permission.Read, Verify = "Users can only read shared dashboards, and those that they own.")]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        /// <summary>
        /// The create rules are applied in ToNewDocument, which then runs ToExistingDocument, so
        /// new dashboards also get every update check.
        /// </summary>
        [HttpPost, Route(""), Seq.Web.Security.Demand(Data.Security.Permission.Write, Verify = "Users can only create shared dashboards or personally owned ones. The additional `Project` permission is required to create protected dashboards.")]
        public Task<IActionResult> Create()
        {
            return CreateEntityAsync();
        }

        [HttpGet, Route("{id}"), Seq.Web.Security.Demand(Data.Security.Permission.Read, Verify = "Users can only read shared dashboards, and those that they own.")]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        /// <summary>
        /// The update rules live in ToExistingDocument; the optional version query parameter there
        /// turns concurrent edits into a 409.
        /// </summary>
        [HttpPut, Route("{id}"), Seq.Web.Security.Demand(Data.Security.Permission.Write, Verify = "Users can only update shared dashboards and those that they own. The additional `Project` permission is required to update protected dashboards.")]
        public Task<IActionResult> Update(string id)
        {
            return UpdateEntityAsync(id);
        }

        /// <summary>
        /// The protected-dashboard and ownership checks for removal are in OnRemoving.
        /// </summary>
        [HttpDelete, Route("{id}"), Seq.Web.Security.Demand(Data.Security.Permission.Write, Verify = "Users can only remove shared dashboards and those that they own. The additional `Project` permission is required to remove protected dashboards.")]
        public IActionResult Remove(string id)
        {
            return RemoveEntity(id);
        }

        /// <summary>
        /// Returns the blank entity built by MakeTemplate, so a client can fill it in and post it
        /// back.
        /// </summary>
        [HttpGet, Route("template"), Seq.Web.Security.Demand(Data.Security.Permission.Write)]
        public IActionResult GetTemplate()
        {
            return GetTemplateEntity();
        }

        [HttpGet, Route("resources"), Seq.Web.Security.Demand(Data.Security.Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        /// <summary>
        /// Parses q with the server's expression parser and returns its pieces as a ChartQueryPart.
        /// Joins come back as (set function call, alias) pairs and measurements as (value, label)
        /// pairs. Every join is reported as a left join. A Series storage schema maps to the Series
        /// data source, and any other schema maps to Stream.
        /// </summary>
        [HttpGet, Route("query/template"), Seq.Web.Security.Demand(Data.Security.Permission.Write)]
        public IActionResult QueryToChartQuery([FromQuery] string q)
        {
            // Although the query editor is entirely client-side, rather than copy the functionality to C#, it's parsed
            // server-side.
            if (string.IsNullOrWhiteSpace(q) || !Seq.Engine.Expressions.UserExpressionSyntax.ToSliceQuery(q, out var measurements, out var storageSchema, out var joins, out var where, out var groupBy, out var having, out var orderBy, out var limit))
            {
                // A blank q and a q that fails to parse both return an empty part rather than an
                // error, so the caller cannot tell the two apart.
                return Json(new Seq.Api.Model.Dashboarding.ChartQueryPart());
            }

            var part = new Seq.Api.Model.Dashboarding.ChartQueryPart
            {
                DataSource = storageSchema == Seq.Engine.StorageSchema.Series ? Seq.Api.Model.Shared.DataSource.Series : Seq.Api.Model.Shared.DataSource.Stream,
                Joins = joins.Select(join => new Seq.Api.Model.Shared.JoinPart
                {
                    Kind = Seq.Api.Model.Shared.JoinKind.Left,
                    SetFunctionCall = join.Item1,
                    Alias = join.Item2
                }).ToList(),
                Measurements = measurements.Select(col => new Seq.Api.Model.Shared.ColumnPart
                {
                    Value = col.Item1,
                    Label = col.Item2
                }).ToList(),
                Where = where,
                GroupBy = groupBy.ToList(),
                Having = having,
                OrderBy = orderBy.ToList(),
                Limit = limit != null ? (int?)limit.Value : null
            };

            return Json(part);
        }

        /// <summary>
        /// Adds an ownership check after the base load. A personal dashboard owned by another user
        /// raises 403 instead of returning false, so the caller gets Forbidden rather than
        /// not-found.
        /// </summary>
        protected override bool LoadSingle(string id, out Data.Dashboarding.Dashboard document)
        {
            if (!base.LoadSingle(id, out document))
                return false;

            // Personal dashboards should never show up in the context of another user
            if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal dashboards are available.", HttpStatusCode.Forbidden);

            return true;
        }

        /// <summary>
        /// Lists dashboards from the ownerId and shared query parameters, and at least one of them
        /// must be given. For example, ownerId=user-1 with shared=true, sent by user-1, returns
        /// user-1's personal dashboards and all shared ones.
        /// </summary>
        protected override IEnumerable<Data.Dashboarding.Dashboard> Items()
        {
            var ownerId = Request.Query["ownerId"];
            var shared = DefaultedBoolQuery("shared");

            // With neither parameter the request is a 400, so there is no way to list every
            // dashboard at once.
            if (string.IsNullOrEmpty((string)ownerId) && !shared)
                throw new BadRequestException("Only shared or personal dashboards can be requested.");

            var includeOwner = !string.IsNullOrEmpty((string) ownerId);

            if (includeOwner)
            {
                // The owner id must refer to an existing user, and it must be the caller's own id;
                // asking for another user's dashboards is a 403.
                RequireId<Data.Users.User>(ownerId);
                if (!((string) ownerId).Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                    throw new BadRequestException("Only shared or personal dashboards can be requested.", HttpStatusCode.Forbidden);
            }

            // Because && binds tighter than ||, the filter is (owner requested and owned by that
            // id) or (shared requested and owner is null).
            return base.Items()
                .Where(d => includeOwner && ((string) ownerId).Equals(d.OwnerId, StringComparison.OrdinalIgnoreCase) ||shared && d.OwnerId == null);
        }

        /// <summary>
        /// Runs before removal. The protected check comes first, so a caller without `Project` gets
        /// the protection message even for another user's personal dashboard.
        /// </summary>
        protected override void OnRemoving(Data.Dashboarding.Dashboard document)
        {
            // Protected dashboards currently require the `Project` permission to remove
            if (document.IsProtected && !CurrentPrincipalHasPermission(Data.Security.Permission.Project))
            {
                throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can remove protected dashboards.", HttpStatusCode.Forbidden);
            }

            // Personal dashboards should never be remove-able in the context of another user
            if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal dashboards can be removed.", HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// The template's OwnerId is the caller's Id only when the principal is a User; for any
        /// other principal it stays null, which makes the template a shared dashboard.
        /// </summary>
        protected override Seq.Api.Model.Dashboarding.DashboardEntity MakeTemplate()
        {
            var template = base.MakeTemplate();
            template.Title = "New Dashboard";
            template.OwnerId = (CurrentPrincipal as Data.Users.User)?.Id; // defaults to the current user's own dashboards.

            return template;
        }

        /// <summary>
        /// Maps a stored dashboard to its API entity. The Self link carries the current version, so
        /// a client that PUTs to it gets the version conflict check in ToExistingDocument. With
        /// partial=true only the header fields are filled and Charts stays as the base left it.
        /// </summary>
        protected override Seq.Api.Model.Dashboarding.DashboardEntity ToEntity(Data.Dashboarding.Dashboard document)
        {
            var entity = base.ToEntity(document);

            entity.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });
            entity.Title = document.Title;
            entity.OwnerId = document.OwnerId;
            entity.SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.SignalExpression);
            entity.IsProtected = document.IsProtected;

            // A partial load skips the loop over charts and queries, which keeps list responses
            // small.
            var isPartialLoad = DefaultedBoolQuery("partial");

            if (isPartialLoad)
                return entity;

            foreach (var chart in document.Charts)
            {
                // DisplayStyle has no new in its initializer, so it sets properties on the object
                // the ChartPart already holds rather than replacing it.
                var chartPart = new Seq.Api.Model.Dashboarding.ChartPart
                {
                    Id = chart.Id,
                    Title = chart.Title,
                    SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(chart.SignalExpression),
                    DisplayStyle =
                    {
                        HeightRows = chart.DisplayStyle.HeightRows,
                        WidthColumns = chart.DisplayStyle.WidthColumns,
                    },
                    Description = chart.Description
                };

                entity.Charts.Add(chartPart);

                foreach (var query in chart.Queries)
                {
                    var queryPart = new Seq.Api.Model.Dashboarding.ChartQueryPart
                    {
                        Id = query.Id,
                        DataSource = (Seq.Api.Model.Shared.DataSource?)query.DataSource,
                        Joins = query.Joins.Select(join => new Seq.Api.Model.Shared.JoinPart
                        {
                            Kind = Seq.Api.Model.Shared.JoinKind.Left,
                            SetFunctionCall = join.SetFunctionCall,
                            Alias = join.Alias
                        }).ToList(),
                        Measurements = query.Measurements.Select(m => new Seq.Api.Model.Shared.ColumnPart
                        {
                            Value = m.Value,
                            Label = m.Label
                        }).ToList(),
                        SignalExpression = SignalsController.MapToSignalExpressionPartOrNull(query.SignalExpression),
                        GroupBy = query.GroupBy,
                        Having = query.Having,
                        Where = query.Where,
                        Limit = query.Limit,
                        OrderBy = query.OrderBy
                    };
                    chartPart.Queries.Add(queryPart);
                    // The enum casts convert by underlying numeric value, so the stored and API
                    // enums must keep the same numbers for each member.
                    queryPart.DisplayStyle.Type = (Seq.Api.Model.Dashboarding.MeasurementDisplayType)query.DisplayStyle.Type;
                    queryPart.DisplayStyle.LineFillToZeroY = query.DisplayStyle.LineFillToZeroY;
                    queryPart.DisplayStyle.LineShowMarkers = query.DisplayStyle.LineShowMarkers;
                    queryPart.DisplayStyle.BarOverlaySum = query.DisplayStyle.BarOverlaySum;
                    queryPart.DisplayStyle.SuppressLegend = query.DisplayStyle.SuppressLegend;
                    queryPart.DisplayStyle.UseLogarithmicScale = query.DisplayStyle.UseLogarithmicScale;
                    queryPart.DisplayStyle.Palette = (Seq.Api.Model.Dashboarding.MeasurementDisplayPalette)query.DisplayStyle.Palette;
                }
            }

            return entity;
        }

        /// <summary>
        /// Checks that the owner is null or the caller, that only callers with `Project` create
        /// protected dashboards, and that a title is present. It then builds the document with the
        /// requested owner. ToExistingDocument fills in the rest and repeats its own checks against
        /// this new document.
        /// </summary>
        protected override Data.Dashboarding.Dashboard ToNewDocument(Seq.Api.Model.Dashboarding.DashboardEntity entity)
        {
            if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal dashboards can be created.", HttpStatusCode.Forbidden);

            if (entity.IsProtected && !CurrentPrincipalHasPermission(Data.Security.Permission.Project))
            {
                throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can create protected dashboards.", HttpStatusCode.Forbidden);
            }

            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A dashboard title is required.");

            // The owner is set before ToExistingDocument runs, so its shared-to-personal check
            // sees matching owners and does not fire for a new personal dashboard.
            var document = new Data.Dashboarding.Dashboard(entity.Title)
            {
                OwnerId = entity.OwnerId
            };
            ToExistingDocument(entity, document);
            return document;
        }

        /// <summary>
        /// Applies an entity to a stored dashboard. Checks come first, in this order: protection,
        /// ownership, shared-to-personal conversion, owner existence, version and title. Then the
        /// header fields are overwritten and all charts and queries are rebuilt. Last, every signal
        /// expression met on the way is checked when the result is shared.
        /// </summary>
        protected override void ToExistingDocument(Seq.Api.Model.Dashboarding.DashboardEntity entity, Data.Dashboarding.Dashboard document)
        {
            // Without `Project`, a caller can neither set the protected flag nor change a
            // dashboard that is already protected.
            if (!CurrentPrincipalHasPermission(Data.Security.Permission.Project))
            {
                if (entity.IsProtected) 
                    throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can protect dashboards.", HttpStatusCode.Forbidden);
                
                if (document.IsProtected) 
                    throw new BadRequestException("The dashboard is protected and can be updated by users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) only.", HttpStatusCode.Forbidden);
            }

            // Both the requested owner and the stored owner must be null or the caller, so nobody
            // can edit another user's dashboard or hand a dashboard to another user.
            if ((entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)) ||
                (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new BadRequestException("Only shared or personal dashboards can be edited.", HttpStatusCode.Forbidden);
            }

            // Only shared-to-personal is refused. Personal-to-shared passes, because a null entity
            // owner with a set document owner skips this test.
            if (entity.OwnerId != null && document.OwnerId == null)
                throw new BadRequestException("Shared dashboards cannot be converted into personal dashboards. If this is necessary, create a personal clone of the dashboard and remove the shared copy.");

            var ownerId = Normalize(entity.OwnerId);

            // Shared dashboards have this set to null.
            if (ownerId != null)
                RequireId<Data.Users.User>(ownerId);

            // The version parameter is optional, and a missing or non-numeric value skips the
            // check. For example, a client that loaded version 4 while someone else saved version
            // 5 gets a 409 when it PUTs with version=4.
            var versionQuery = Request.Query["version"];
            if (int.TryParse(versionQuery, out var version))
            {
                if (version != document.Version)
                {
                    throw new BadRequestException("The dashboard was edited by another user. Please undo and re-apply your changes.", HttpStatusCode.Conflict);
                }
            }

            if (string.IsNullOrWhiteSpace(entity.Title))
                throw new BadRequestException("A dashboard title is required.");

            document.Title = entity.Title;
            document.OwnerId = ownerId;
            document.SignalExpression = SignalsController.MapToSignalExpressionOrNull(entity.SignalExpression);
            document.IsProtected = entity.IsProtected;

            var expressions = new List<Data.Signals.Expressions.SignalExpression>();

            if (document.SignalExpression != null)
            {
                expressions.Add(document.SignalExpression);
            }

            // Charts are cleared and rebuilt from the entity, so any chart or query left out of
            // the request is dropped. Ids supplied by the client are kept, and the session creates
            // new ids where none is given.
            document.Charts.Clear();
            foreach (var chart in entity.Charts)
            {
                if (string.IsNullOrWhiteSpace(chart.Title))
                    throw new BadRequestException("A chart title is required.");

                var chartDocument = new Data.Dashboarding.Chart(Normalize(chart.Id) ?? DocumentSession.NewId<Data.Dashboarding.Chart>(), chart.Title);
                RequireId<Data.Dashboarding.Chart>(chartDocument.Id);
                document.Charts.Add(chartDocument);
                chartDocument.SignalExpression = SignalsController.MapToSignalExpressionOrNull(chart.SignalExpression);

                // A missing display style is replaced with a default part on the incoming entity,
                // so the lines below can read its fields without null checks.
                chart.DisplayStyle ??= new Seq.Api.Model.Dashboarding.ChartDisplayStylePart();

                chartDocument.DisplayStyle.HeightRows = chart.DisplayStyle.HeightRows;
                chartDocument.DisplayStyle.WidthColumns = chart.DisplayStyle.WidthColumns;
                chartDocument.Description = chart.Description;

                if (chartDocument.SignalExpression != null)
                {
                    expressions.Add(chartDocument.SignalExpression);
                }

                foreach (var query in chart.Queries)
                {
                    var queryDocument = new Data.Dashboarding.ChartQuery(Normalize(query.Id) ?? DocumentSession.NewId<Data.Dashboarding.ChartQuery>());
                    RequireId<Data.Dashboarding.ChartQuery>(queryDocument.Id);
                    chartDocument.Queries.Add(queryDocument);

                    queryDocument.DataSource = (Seq.Data.Shared.DataSource?)query.DataSource;
                    // The checks inside Select run as ToList enumerates, so the first bad join
                    // aborts the update with a 400 naming that join.
                    queryDocument.Joins = query.Joins
                        .Select(join =>
                        {
                            if (Normalize(join.SetFunctionCall) == null)
                                throw new BadRequestException($"A set functions (e.g. `unnest`) is required for the lateral join.");

                            if (Normalize(join.Alias) == null)
                                throw new BadRequestException($"A label (`as`) is required for the lateral join `{join.SetFunctionCall}`.");
                            
                            // Only left joins are accepted; any other kind is a 400 that echoes
                            // the kind sent.
                            if (join.Kind != Seq.Api.Model.Shared.JoinKind.Left)
                                throw new BadRequestException($"Unrecognized join kind `{join.Kind}`.");

                            return new Data.Shared.CrossJoinLateral
                            {
                                SetFunctionCall = Normalize(join.SetFunctionCall),
                                Alias = Normalize(join.Alias),
                            };
                        })
                        .ToList();

                    // Measurements whose value normalizes to null are dropped without error,
                    // before the label check. For example, a value of "" with label "x" is
                    // discarded, while a value of count(*) with a blank label is a 400.
                    queryDocument.Measurements = query.Measurements
                        .Where(m => Normalize(m.Value) != null)
                        .Select(m =>
                        {
                            if (Normalize(m.Label) == null)
                                throw new BadRequestException($"A label (`as`) is required for the value expression `{m.Value}`.");

                            return new Data.Shared.Column(Normalize(m.Value), Normalize(m.Label));
                        })
                        .ToList();
                    queryDocument.SignalExpression = SignalsController.MapToSignalExpressionOrNull(query.SignalExpression);
                    queryDocument.Where = Normalize(query.Where);
                    queryDocument.GroupBy = Normalize(query.GroupBy);
                    queryDocument.Having = Normalize(query.Having);
                    queryDocument.Limit = query.Limit;
                    queryDocument.OrderBy = Normalize(query.OrderBy);

                    // As with charts, a null query display style becomes a default part so the
                    // enum casts and flag copies below always have a source.
                    query.DisplayStyle ??= new Seq.Api.Model.Dashboarding.MeasurementDisplayStylePart();

                    queryDocument.DisplayStyle.Type = (Seq.Data.Dashboarding.MeasurementDisplayType)query.DisplayStyle.Type;
                    queryDocument.DisplayStyle.LineFillToZeroY = query.DisplayStyle.LineFillToZeroY;
                    queryDocument.DisplayStyle.LineShowMarkers = query.DisplayStyle.LineShowMarkers;
                    queryDocument.DisplayStyle.BarOverlaySum = query.DisplayStyle.BarOverlaySum;
                    queryDocument.DisplayStyle.SuppressLegend = query.DisplayStyle.SuppressLegend;
                    queryDocument.DisplayStyle.UseLogarithmicScale = query.DisplayStyle.UseLogarithmicScale;
                    queryDocument.DisplayStyle.Palette = (Seq.Data.Dashboarding.MeasurementDisplayPalette)query.DisplayStyle.Palette;

                    if (queryDocument.SignalExpression != null)
                    {
                        expressions.Add(queryDocument.SignalExpression);
                    }
                }
            }

            // Check for shared dashboards relying upon personal signals.
            if (document.IsShared())
            {
                // Collects the ids referenced by the dashboard, chart and query expressions and
                // loads each id once. Ids that fail to load become null, and the `?.IsPersonal()
                // == true` test drops them, so only signals that exist and are personal are kept.
                var personalSignals = expressions
                    .SelectMany(e => e?.ReferencedSignalIds ?? Array.Empty<string>())
                    .Distinct()
                    .Select(signalId => DocumentSession.TryLoad<Data.Signals.Signal>(signalId, out var signal)
                        ? signal
                        : null)
                    .Where(signal => signal?.IsPersonal() == true)
                    .ToArray();

                // The message names every offending signal by title and uses the count to pick
                // singular or plural wording. The document has already been changed by this point
                // when the exception is thrown.
                if (personalSignals.Any())
                {
                    var signals = Engine.Util.Language.List(personalSignals.Select(s => $"`{s.Title}`").ToArray());
                    throw new BadRequestException($"The {Engine.Util.Language.Pluralize("signal", personalSignals.Length)} {signals} {Engine.Util.Language.Is(personalSignals.Length)} personal and cannot appear on a shared dashboard.");
                }
            }
        }

        /// <summary>
        /// Turns on auditing for dashboards; the three overrides below describe the create, update
        /// and remove operations.
        /// </summary>
        protected override bool CanAuditEntity => true;

        /// <summary>
        /// The create record holds the whole new document under Entity, and the message template
        /// carries its title and id.
        /// </summary>
        protected override Features.Audit.AuditOperation BeginAuditCreate(Data.Dashboarding.Dashboard document)
            => Features.Audit.AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "Dashboard", "Create",
                (add) =>
                {
                    add("Entity", document, true);
                },
                "Creating dashboard {Title} with id {DashboardId}",
                document.Title, document.Id);

        /// <summary>
        /// The update record keeps both the before and after documents, so the audit entry can show
        /// a full comparison of every field that changed.
        /// </summary>
        protected override Features.Audit.AuditOperation BeginAuditUpdate(Data.Dashboarding.Dashboard before, Data.Dashboarding.Dashboard after)
            => Features.Audit.AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "Dashboard", "Update",
                (add) =>
                {
                    add("EntityBefore", before, true);
                    add("EntityAfter", after, true);
                },
                "Updating dashboard with id {DashboardId}",
                before.Id);

        /// <summary>
        /// The remove record keeps the full document that is being deleted, so its contents can
        /// still be read from the audit log afterwards.
        /// </summary>
        protected override Features.Audit.AuditOperation BeginAuditRemove(Data.Dashboarding.Dashboard document)
            => Features.Audit.AuditOperation.Begin(
                AuditLog,
                CurrentPrincipal,
                "Dashboard", "Remove",
                (add) =>
                {
                    add("Entity", document, true);
                },
                "Removing dashboard {Title} with id {DashboardId}",
                document.Title, document.Id);
    }
}
