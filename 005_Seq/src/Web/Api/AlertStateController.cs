/*
 * Serves alert state resources, where each one pairs an Alert document with its AlertActivity
 * document and is returned as an AlertStateEntity. Ids move between forms by swapping prefixes: a
 * state id "alertstate-7" loads "alertactivity-7", whose AlertId then loads the alert. Reads
 * either list every active pairing or load one by id. Delete marks the alert disabled, stores it
 * and passes it to the alert processor, all inside an audit operation.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Alerting;
using Seq.Data.Alerting;
using Seq.Data.Security;
using Seq.Features.Alerting;
using Seq.Features.Audit;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/alertstate")]
class AlertStateController : ResourceController
{
    /// <summary>
    /// Lazy, so the processor and audit log are resolved only on first use, such as a delete or a
    /// rejected id.
    /// </summary>
    readonly Lazy<AlertProcessor> _alertProcessor;
    readonly Lazy<IAuditLog> _auditLog;

    public AlertStateController(Lazy<AlertProcessor> alertProcessor, Lazy<IAuditLog> auditLog)
        : base("alertstate")
    {
        _alertProcessor = alertProcessor;
        _auditLog = auditLog;
    }

    /// <summary>
    /// Advertises the base resource links minus "Template".
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();
        group.Links.Remove("Template");
        return group;
    }

    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    [HttpGet, Route(""), Demand(Permission.Project)]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpGet, Route("{id}"), Demand(Permission.Project)]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpDelete, Route("{id}"), Demand(Permission.Project)]
    public IActionResult Remove(string id)
    {
        if (!LoadSingle(id, out var activeAlert))
            return NotFound();

        var alert = activeAlert.Item1;

        // The operation records the disable attempt; Complete is reached only after the store and
        // processor update succeed.
        using (var operation = AuditOperation.Begin(_auditLog.Value, CurrentPrincipal, "Alert", "Disable", "Administratively disabling alert {Title} with id {AlertId}", alert.Title, alert.Id))
        {
            alert.IsDisabled = true;
            DocumentSession.Store(alert);

            _alertProcessor.Value.UpdateActiveAlert(alert, false, false);
            operation.Complete("Alert disabled successfully");
            return new OkResult();
        }
    }

    IActionResult GetManyEntities()
    {
        var activity = DocumentSession.LoadAll<AlertActivity>();
        var alerts = DocumentSession.LoadAll<Alert>().ToDictionary(a => a.Id);

        // Builds an (alert, activity) tuple for each activity whose alert exists. Activities with
        // no matching alert, or whose alert is disabled, are left out.
        var active =
            from a in activity
            where alerts.ContainsKey(a.AlertId)
            select (alerts[a.AlertId], a)
            into aa
            where !aa.Item1.IsDisabled
            select aa;

        var response = active.Select(ToEntity);
        return Json(response.ToArray());
    }

    IActionResult GetSingleEntity(string id)
    {
        if (!LoadSingle(id, out var activeAlert))
            return NotFound();

        var entity = ToEntity(activeAlert);
        return Json(entity);
    }

    bool LoadSingle(string id, out (Alert, AlertActivity) activeAlert)
    {
        ValidateId(id, "load");

        // ValidateId has already required the "alertstate-" prefix, so the Substring keeps the
        // "-7" tail: "alertstate-7" becomes "alertactivity-7".
        var alertActivityId = "alertactivity" + id.Substring("alertstate".Length);

        // The alert is loaded only when the activity exists. Either load failing yields false,
        // which callers turn into NotFound.
        if (!DocumentSession.TryLoad(alertActivityId, out AlertActivity observation) ||
            !DocumentSession.TryLoad(observation.AlertId, out Alert alert))
        {
            activeAlert = default;
            return false;
        }

        activeAlert = (alert, observation);
        return true;
    }

    AlertStateEntity ToEntity((Alert alert, AlertActivity observation) activeAlert)
    {
        var (alert, observation) = activeAlert;

        // Rebuilds the state id from the alert id: "alert-7" becomes "alertstate-7".
        var entityId = "alertstate" + alert.Id.Substring("alert".Length);

        var entity = new AlertStateEntity
        {
            Id = entityId,
            AlertId = alert.Id,
            Title = alert.Title,
            OwnerId = alert.OwnerId,
            NotificationAppInstanceIds = alert.NotificationChannels.Select(n => n.NotificationAppInstanceId).ToList(),
            Activity = AlertsController.MapToAlertActivityPart(observation),
            NotificationLevel = (Seq.Api.Model.LogEvents.LogEventLevel)alert.NotificationLevel
        };

        entity.Links.Add("Self", Qualify("/{id}", new {id = entityId}));
        entity.Links.Add("Group", Qualify("/resources"));

        return entity;
    }

    void ValidateId(string id, string action)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("An id is required.");

        // Ordinal comparison of the full "alertstate-" prefix. A mismatch is audited as misuse and
        // reported as 404 rather than 400.
        if (!id.StartsWith("alertstate-", StringComparison.Ordinal))
        {
            AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Integrity", "ApiMisuse", "Attempt by user {CurrentPrincipal} to {Action} {RequestedId} as a/an {EntityType}", CurrentPrincipal, action, id, "AlertState");
            throw new BadRequestException("The resource `" + id + "` was not found on this server.", HttpStatusCode.NotFound);
        }
    }
}
