/*
 * Serves the server license over HTTP: listing, fetching and updating license documents,
 * describing the resource links, and a downgrade action that clears the stored license text. Reads
 * and writes go through the generic entity base class. Its overrides fill outgoing entities from
 * the shared LicenseStatusTracker and check incoming license text before it is stored. After an
 * update or a downgrade the tracker is refreshed, so later reads report the status of the new
 * text. The masked signature, the subscription id and the refresh flag are filled in only for
 * System principals, while status fields go to any caller the endpoint admits.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.License;
using Seq.Data.Security;
using Seq.Server.Web.Api.Shared;
using Seq.Server.Web.Security;
using Seq.Api.Model.Root;
using Seq.Api.Model.Signals;
using Seq.Data;
using Seq.Data.License;
using Seq.Server.Features.Licensing;

namespace Seq.Server.Web.Api
{
    [Route("api/licenses")]
    class LicensesController: EntityResourceController<LicenseEntity, Data.License.License>
    {
        /// <summary>
        /// Resolved lazily, so the tracker is built only when Value is first read. It holds the
        /// computed status of the license in effect, as distinct from the stored document.
        /// </summary>
        readonly Lazy<LicenseStatusTracker> _licenseStatusTracker;

        public LicensesController(Lazy<LicenseStatusTracker> licenseStatusTracker)
        {
            _licenseStatusTracker = licenseStatusTracker;
        }

        [HttpGet, Route(""), Demand(Permission.System)]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpGet, Route("{id}"), Demand(Permission.Read, Verify = "`Read` principals can see license status but `System` is required for certificate details.")]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpPut, Route("{id}"), Demand(Permission.System)]
        public IActionResult Update(string id)
        {
            return UpdateEntity(id);
        }

        [HttpGet, Route("resources"), Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            // No create or template route is exposed here, so the inherited Template link is
            // dropped. Current points at the fixed server license id and Downgrade at the POST
            // action below.
            group.Links.Remove("Template");
            group.Links.Add("Current", Qualify("/" + Data.License.License.ServerLicenseId));
            group.Links.Add("Downgrade", Qualify("/downgrade"));
            return group;
        }

        protected override LicenseEntity ToEntity(Data.License.License document)
        {
            var entity = base.ToEntity(document);

            // Only System principals get the masked license text, the subscription id and the
            // refresh flag. For other callers these fields keep whatever base.ToEntity left in
            // them.
            if (CurrentPrincipalHasPermission(Permission.System))
            {
                entity.LicenseText = document.LicenseSignatureMasked();
                if (_licenseStatusTracker.Value.IsSubscription(out var subscriptionId, out _, out _))
                {
                    entity.SubscriptionId = subscriptionId;
                }

                entity.AutomaticallyRefresh = document.AutomaticallyRefresh;
            }

            // These fields are read from the tracker, not from the document, so they describe the
            // license as the tracker last evaluated it.
            entity.IsValid = _licenseStatusTracker.Value.IsValid;
            entity.IsSingleUser = _licenseStatusTracker.Value.IsComplimentarySingleUser;
            entity.StatusDescription = _licenseStatusTracker.Value.StatusDescription;
            entity.IsWarning = _licenseStatusTracker.Value.IsWarning;
            entity.CanRenewOnlineNow = _licenseStatusTracker.Value.CanRenewOnlineNow;
            entity.LicensedUsers = _licenseStatusTracker.Value.LicensedUsers;
            entity.Clustered = _licenseStatusTracker.Value.Clustered;
            entity.StorageLimitGigabytes = _licenseStatusTracker.Value.StorageLimitGigabytes;
            return entity;
        }

        protected override void ToExistingDocument(LicenseEntity entity, Data.License.License document)
        {
            // Three cases. Blank or whitespace text clears the license. Text equal to the masked
            // signature is what ToEntity sent out, so it counts as unchanged and the stored text
            // is kept. Any other text is parsed and must be unexpired and cover the current build
            // before it replaces the stored text. For example, a client that GETs the license,
            // toggles AutomaticallyRefresh and PUTs back the masked text changes only the flag.
            if (string.IsNullOrWhiteSpace(entity.LicenseText))
            {
                document.LicenseText = null;
            }
            else if (entity.LicenseText != document.LicenseSignatureMasked())
            {
                var newLicense = LicenseParser.ParseAndValidate(entity.LicenseText);
                if (LicenseStatus.HasExpired(newLicense))
                    throw new BadRequestException("The license has expired.", HttpStatusCode.BadRequest);
                if (!LicenseStatus.CoversCurrentBuild(newLicense))
                    throw new BadRequestException("The license does not support this version.", HttpStatusCode.BadRequest);

                document.LicenseText = entity.LicenseText;
            }

            // Copied in all three cases, including when the text was left unchanged.
            document.AutomaticallyRefresh = entity.AutomaticallyRefresh;
        }

        protected override void OnUpdated(Data.License.License document)
        {
            // Refresh after the update so the tracker evaluates the newly stored license text.
            _licenseStatusTracker.Value.Refresh();
        }

        [HttpPost, Route("downgrade"), Demand(Permission.System)]
        public IActionResult Downgrade()
        {
            var currentLicense = DocumentSession.Load<Data.License.License>(Data.License.License.ServerLicenseId);
            // A null license text means the included Individual license is already in use, so a
            // repeated downgrade gets 400 instead of a second store and refresh.
            if (currentLicense.LicenseText == null)
                return BadRequest("The license in use is already the included Individual license.");
            
            Log.Information("Performing downgrade to included Individual license");
            currentLicense.LicenseText = null;
            DocumentSession.Store(currentLicense);
            // The refresh comes after the store, so the tracker re-evaluates the license with the
            // text set to null.
            _licenseStatusTracker.Value.Refresh();
            return Ok();
        }
    }
}
