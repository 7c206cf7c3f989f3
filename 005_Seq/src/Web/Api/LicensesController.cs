/*
 * Serves the server license document through the entity-resource API: listing it, reading it,
 * replacing its text and downgrading it. Reads pass through ToEntity, which adds live status from
 * the shared, lazily created license tracker. Updates pass through ToExistingDocument, which
 * validates new text, and then OnUpdated refreshes the tracker. Downgrade clears the text itself
 * and refreshes the tracker directly.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.License;
using Seq.Data.License;
using Seq.Data.Security;
using Seq.Features.Licensing;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/licenses")]
class LicensesController(Lazy<LicenseStatusTracker> licenseStatusTracker) :
    EntityResourceController<LicenseEntity, License>
    
{
    [HttpGet, Route(""), Demand(Permission.Organization)]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    /// <summary>
    /// The response depends on the caller. ToEntity adds the license text, subscription id and
    /// refresh setting only for principals with System permission.
    /// </summary>
    [HttpGet, Route("{id}"), Demand(Permission.Read, Verify = "`Read` principals can see license status but `Organization` is required for certificate details.")]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpPut, Route("{id}"), Demand(Permission.Organization)]
    public Task<IActionResult> Update(string id)
    {
        return UpdateEntityAsync(id);
    }

    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }
    
    /// <summary>
    /// Drops the Template link and adds two links: Current, which names the server license by its
    /// fixed id, and Downgrade, the action defined below.
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var resources = base.DescribeResourceGroup();
        
        resources.Links.Remove("Template");
        resources.Links.Add("Current", Qualify("/" + License.ServerLicenseId));
        resources.Links.Add("Downgrade", Qualify("/downgrade"));

        return resources;
    }
    
    protected override LicenseEntity ToEntity(License document)
    {
        var entity = base.ToEntity(document);
        // Only System principals receive the masked license text, subscription id and refresh
        // flag. If IsSubscription finds no subscription, SubscriptionId is left unset, and the two
        // other outputs are discarded.
        if (CurrentPrincipalHasPermission(Permission.System))
        {
            entity.LicenseText = document.LicenseSignatureMasked();
            if (licenseStatusTracker.Value.IsSubscription(out var subscription, out _, out _))
                entity.SubscriptionId = subscription;
            entity.AutomaticallyRefresh = document.AutomaticallyRefresh;
        }

        // These status fields come from the shared tracker rather than from the document being
        // converted, and every caller receives them.
        entity.IsValid = licenseStatusTracker.Value.IsValid;
        entity.IsSingleUser = licenseStatusTracker.Value.IsComplimentarySingleUser;
        entity.StatusDescription = licenseStatusTracker.Value.StatusDescription;
        entity.IsWarning = licenseStatusTracker.Value.IsWarning;
        entity.CanRenewOnlineNow = licenseStatusTracker.Value.CanRenewOnlineNow;
        entity.LicensedUsers = licenseStatusTracker.Value.LicensedUsers;
        entity.Clustered = licenseStatusTracker.Value.Clustered;
        entity.StorageLimitGigabytes = licenseStatusTracker.Value.StorageLimitGigabytes;
        return entity;
    }

    protected override void ToExistingDocument(LicenseEntity entity, License document)
    {
        // Blank or whitespace text clears the license, which is the same state Downgrade produces.
        if (string.IsNullOrWhiteSpace(entity.LicenseText))
        {
            document.LicenseText = null;
        }
        else if (entity.LicenseText != document.LicenseSignatureMasked())
        {
            // This branch runs only when the text differs from the masked form that ToEntity sends
            // out. A round-tripped, unchanged value therefore skips parsing and keeps the stored
            // text.
            var license = LicenseParser.ParseAndValidate(entity.LicenseText);
            // A license that has expired, or that does not cover this build, is rejected with 400
            // before the document changes.
            if (LicenseStatus.HasExpired(license))
                throw new BadRequestException("The license has expired.", HttpStatusCode.BadRequest);
            if (!LicenseStatus.CoversCurrentBuild(license))
                throw new BadRequestException("The license does not support this version.", HttpStatusCode.BadRequest);
            document.LicenseText = entity.LicenseText;
        }

        // The refresh setting is copied on every update, even when the license text is left alone.
        document.AutomaticallyRefresh = entity.AutomaticallyRefresh;
    }

    protected override void OnUpdated(License document)
    {
        licenseStatusTracker.Value.Refresh();
    }
    
    [HttpPost, Route("downgrade"), Demand(Permission.System)]
    public IActionResult Downgrade()
    {
        var document = DocumentSession.Load<License>(License.ServerLicenseId);
        // Null text already means the included Individual license, so there is nothing to
        // downgrade.
        if (document.LicenseText == null)
            return BadRequest("The license in use is already the included Individual license.");

        Log.Information("Performing downgrade to included Individual license");
        document.LicenseText = null;
        DocumentSession.Store(document);
        // The tracker is refreshed right after storing, so status reads reflect the downgrade.
        licenseStatusTracker.Value.Refresh();

        return Ok();
    }
}
