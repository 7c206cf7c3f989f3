/*
 * Serves alert state resources under api/alertstate by pairing each stored AlertActivity document
 * with the Alert it references. Listing returns only pairs whose alert exists and is enabled. A
 * single lookup maps the requested alertstate id onto the matching alertactivity document id and
 * then loads that activity's alert. Deleting does not remove any document: it marks the alert
 * disabled, stores it and tells the alert processor, all inside an audit operation. Both services
 * are lazy, so they are resolved only when a request uses them.
 */
using System.Net;
using Seq.Api.Model;
using Seq.Api.Model.Alerting;
using Seq.Data.Alerting;
using Seq.Data.Security;
using Seq.Metastore.Documents;
using Seq.Server.Features.Alerting;
using Seq.Server.Features.Audit;
using Seq.Server.Web.Security;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Server.Web.Api;

[Route("api/alertstate")]
class AlertStateController(
    Lazy<AlertProcessor> alertProcessor,
    Lazy<IAuditLog> auditLog) : ResourceController("alertstate")
{
    readonly Lazy<AlertProcessor> _alertProcessor = alertProcessor;
    readonly Lazy<IAuditLog> _auditLog = auditLog;

    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();
        // The group description is returned without its Template link.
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
        // Ids without the alertstate- prefix are audited and rejected by ValidateId before
        // anything is loaded.
        if (!LoadSingle(id, out var activeAlert))
            return NotFound();

        var alert = activeAlert.Alert;
        
        // The audit operation is disposed when the method returns; Complete is reached only if
        // storing and updating the processor did not throw.
        using var auditOperation = AuditOperation.Begin(_auditLog.Value,
            CurrentPrincipal, "Alert", "Disable",
            "Administratively disabling alert {Title} with id {AlertId}",
            alert.Title, alert.Id);
        
        alert.IsDisabled = true;
        // The version is raised along with the disabled flag before the document is stored.
        alert.Version++;
        DocumentSession.Store(alert);
        _alertProcessor.Value.UpdateActiveAlert(alert, false, false);
        
        auditOperation.Complete("Alert disabled successfully");
        return new OkResult();
    }
    
    IActionResult GetManyEntities()
    {
        var activities = DocumentSession.LoadAll<AlertActivity>();
        // Alerts are keyed by id so each activity is matched with one lookup; activities whose
        // alert no longer exists are dropped by the filter below.
        var alerts = DocumentSession.LoadAll<Alert>().ToDictionary(al => al.Id);
        var all = from a in activities
            where alerts.ContainsKey(a.AlertId)
            select (Alert: alerts[a.AlertId], Activity: a);

        var isEnabled = all.Where(aa => !aa.Alert.IsDisabled);

        var entities = isEnabled .Select(ToEntity);
        return Json(entities.ToArray());
    }
    
    IActionResult GetSingleEntity(string id)
    {
        if (!LoadSingle(id, out var activeAlert))
            return NotFound();

        var entity = ToEntity(activeAlert);

        return Json(entity);
    }

    bool LoadSingle(string id, out (Alert Alert, AlertActivity Activity) activeAlert)
    {
        ValidateId(id, "load");

        // Only the prefix is swapped, so "alertstate-7" becomes "alertactivity-7" and the rest of
        // the id is kept as is.
        var alertActivityId = "alertactivity" + id["alertstate".Length..];
        
        // Fails when either document is missing; the alert is looked up by the activity's AlertId,
        // not derived from the requested id.
        if (!DocumentSession.TryLoad<AlertActivity>(alertActivityId, out var aa) ||
            !DocumentSession.TryLoad<Alert>(aa.AlertId, out var a))
        {
            activeAlert = default;
            return false;
        }

        activeAlert = (a, aa);
        return true;
    }

    AlertStateEntity ToEntity((Alert Alert, AlertActivity Activity) activeAlert)
    {
        var (alert, alertActivity) = activeAlert;
        // This is the inverse mapping: alert id "alert-7" gives "alertstate-7", which LoadSingle
        // turns back into "alertactivity-7".
        var id = "alertstate" + alert.Id["alert".Length..];
        var entity = new AlertStateEntity
        {
            Id = id,
            AlertId = alert.Id,
            Title = alert.Title,
            OwnerId = alert.OwnerId,
            NotificationAppInstanceIds = alert.NotificationChannels.Select(n => n.NotificationAppInstanceId).ToList(),
            Activity = AlertsController.MapToAlertActivityPart(alertActivity),
            NotificationLevel = alert.NotificationLevel,
        };
        entity.Links.Add("Self", Qualify("/{id}", new { id }));
        entity.Links.Add("Group", Qualify("/resources"));
        return entity;
    }

    void ValidateId(string? id, string action)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("An id is required.");

        // Ordinal comparison keeps the prefix check independent of culture.
        if (!id.StartsWith("alertstate-", StringComparison.Ordinal))
        {
            AuditOperation.Record(_auditLog.Value, CurrentPrincipal, "Integrity", "ApiMisuse",
                "Attempt by user {CurrentPrincipal} to {Action} {RequestedId} as a/an {EntityType}",
                CurrentPrincipal, action, id, "AlertState");

            // A wrongly prefixed id gets the same not-found status as an absent resource, after
            // the attempt has been recorded.
            throw new BadRequestException("The resource `" + id + "` was not found on this server.", HttpStatusCode.NotFound);
        }
    }
}
