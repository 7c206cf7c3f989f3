/*
 * Exposes the server license as a REST resource on top of the generic entity module. Reads map the
 * stored License document into a LicenseEntity and fill in live status from the
 * LicenseStatusTracker. Writes validate the submitted license text before storing it, and every
 * successful update refreshes the tracker. A separate POST /downgrade route returns the server to
 * the free single-user mode. It keeps or re-creates the "user-admin" account, deletes every other
 * user, clears the license text and the authentication settings, drops sessions and refreshes the
 * tracker. All three dependencies are Lazy, so each is resolved only when a request first reads
 * its Value.
 */
using System;
using System.Collections.Generic;
using Nancy;
using Nancy.Responses.Negotiation;
using Seq.Api.Model;
using Seq.Api.Model.License;
using Seq.Server.Data;
using Seq.Server.Data.Documents.License;
using Seq.Server.Data.Documents.Settings;
using Seq.Server.Data.Documents.Users;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Telemetry;
using Seq.Server.Features.Users;
using Serilog;

namespace Seq.Server.Web.Api
{
    class LicensesModule : EntityResourceModule<LicenseEntity, License>
    {
        readonly Lazy<LicenseStatusTracker> _licenseStatusTracker;
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<SessionList> _sessions;

        public LicensesModule(
            Lazy<LicenseStatusTracker> licenseStatusTracker, 
            Lazy<SystemSettings> settings, 
            Lazy<SessionList> sessions)
        {
            _licenseStatusTracker = licenseStatusTracker;
            _settings = settings;
            _sessions = sessions;

            Post["/downgrade"] = _ => Downgrade();
        }

        /// <summary>
        /// Drops the Template link inherited from the base group and adds Current, which points at
        /// the fixed server license id, and Downgrade.
        /// </summary>
        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            group.Links.Remove("Template");
            group.Links.Add("Current", Qualify("/" + License.ServerLicenseId));
            group.Links.Add("Downgrade", Qualify("/downgrade"));
            return group;
        }

        protected override LicenseEntity ToEntity(License document)
        {
            var result = base.ToEntity(document);
            // Only administrators get the raw license text; for other callers the field keeps
            // whatever base.ToEntity produced.
            if (CurrentPrincipal.IsAdministrator)
                result.LicenseText = document.LicenseText;

            // The status fields come from the tracker, not from the document being mapped, so they
            // reflect the tracker's last Refresh.
            result.IsValid = _licenseStatusTracker.Value.IsValid;
            result.IsSingleUser = _licenseStatusTracker.Value.IsSingleUser;
            result.StatusDescription = _licenseStatusTracker.Value.StatusDescription;
            result.IsWarning = _licenseStatusTracker.Value.IsWarning;
            result.CanRenewOnlineNow = _licenseStatusTracker.Value.CanRenewOnlineNow;
            return result;
        }

        protected override void ToExistingDocument(LicenseEntity entity, License document)
        {
            var licenseText = entity.LicenseText;
            // Whitespace-only text counts as no license at all, which means the free single-user
            // mode.
            if (string.IsNullOrWhiteSpace(licenseText)) licenseText = null;

            if (licenseText != null)
            {
                // Besides parsing, a submitted license must be unexpired and cover the running
                // build; otherwise the request fails with BadRequest before the document is
                // changed.
                var parsed = LicenseParser.ParseAndValidate(licenseText);

                if (LicenseStatusTracker.HasExpired(parsed))
                    throw new BadRequestException("The license has expired.");
                if (!LicenseStatusTracker.CoversCurrentBuild(parsed))
                    throw new BadRequestException("The license does not support this version.");
            }
            else
            {
                // Clearing the license while authentication is on is refused; only Downgrade turns
                // authentication off together with clearing the text.
                if (_settings.Value.Current.IsAuthenticationEnabled)
                    throw new BadRequestException("Authentication is enabled, so the free single-user license is not available; if the license is a trial, an opportunity to downgrade will be presented when the trial is complete.");
            }

            // The document is assigned only after every check above has passed.
            document.LicenseText = licenseText;
        }

        protected override void OnUpdated(License document)
        {
            // The tracker is refreshed so later status reads and checks see the newly stored
            // license.
            _licenseStatusTracker.Value.Refresh();
        }

        Response Downgrade()
        {
            var doc = DocumentSession.Load<License>(License.ServerLicenseId);
            // The request counts as already downgraded only when there is no text and
            // authentication is off; null text with authentication on still proceeds.
            if (doc.LicenseText == null && !_settings.Value.Current.IsAuthenticationEnabled)
                return BadRequest("The license in use is already the free single-user license.");

            Log.Information("Performing downgrade to free single-user edition");

            var removeUserIds = new List<string>();
            User admin = null;
            // Splits users into the fixed-id admin account and every other id, which is queued for
            // removal.
            foreach (var user in DocumentSession.LoadAll<User>())
            {
                if (user.Id == "user-admin")
                {
                    admin = user;
                    continue;
                }

                removeUserIds.Add(user.Id);
            }

            if (admin == null)
            {
                Log.Information("Re-creating admin user");
                
                // If the admin account is missing, a new administrator is stored under the same
                // fixed id, so exactly one user remains after the removals below.
                admin = new User("admin")
                {
                    IsAdministrator = true,
                    DisplayName = "Administrator",
                    Id = "user-admin"
                };

                DocumentSession.Store("user-admin", admin);
            }
            else
            {
                Log.Information("Resetting details of admin user");

                // The external auth-provider fields are cleared, so the kept account is no longer
                // linked to an outside identity.
                admin.DisplayName = "Administrator";
                admin.IsAdministrator = true;
                admin.AuthProvider = null;
                admin.AuthProviderUniqueId = null;

                DocumentSession.Update(admin);
            }

            foreach (var removeId in removeUserIds)
            {
                Log.Debug("Removing additional user {UserId}", removeId);
                DocumentSession.Remove(removeId);
            }

            doc.LicenseText = null;
            DocumentSession.Update(doc);
            
            // Turns off authentication, the API-key requirement for writes, and all
            // directory-login settings in one settings update.
            _settings.Value.Update(s =>
            {
                s.IsAuthenticationEnabled = false;
                s.RequireApiKeyForWritingEvents = false;
                s.IsActiveDirectoryAuthentication = false;
                s.AutomaticallyGrantUserAccessToADAccounts = false;
                s.AutomaticAccessADGroup = null;
                s.AzureADTenantId = null;
                s.AzureADClientId = null;
                s.AzureADClientKey = null;
            });

            // Existing sessions are cleared so nobody stays logged in under the settings that were
            // just removed.
            _sessions.Value.Clear();

            _licenseStatusTracker.Value.Refresh();

            return HttpStatusCode.OK;
        }
    }
}
