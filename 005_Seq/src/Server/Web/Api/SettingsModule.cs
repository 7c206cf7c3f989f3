/*
 * Exposes each system setting as its own resource, found by reflection on the Configuration type,
 * plus an internal-error-reporting resource backed by the telemetry controller. Non-administrators
 * may read only properties marked with PublicSettingAttribute. Updates check license-dependent
 * restrictions and the AD group format, convert the incoming value to the property's type, and
 * apply it through SystemSettings.Update. The result is then read back through GetSingle. Setting
 * ids are the lowercased property name with a "setting-" prefix.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;
using Seq.Api.Model;
using Seq.Api.Model.Settings;
using Seq.Server.Data.Documents.Settings;
using Seq.Server.Diagnostics;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Telemetry;
using HttpStatusCode = Nancy.HttpStatusCode;

namespace Seq.Server.Web.Api
{
    class SettingsModule : ResourceModule
    {
        readonly Lazy<SystemSettings> _settings;
        readonly Lazy<LicenseStatusTracker> _licenseTracker;
        readonly Lazy<TelemetryController> _telemetryController;

        public SettingsModule(Lazy<SystemSettings> settings, Lazy<LicenseStatusTracker> licenseTracker, Lazy<TelemetryController> telemetryController)
            : base("settings")
        {
            _settings = settings;
            _licenseTracker = licenseTracker;
            _telemetryController = telemetryController;

            Get["/internal-error-reporting"] = _ => GetInternalErrorReporting();
            Put["/internal-error-reporting"] = _ => UpdateInternalErrorReporting();
        }

        Response GetInternalErrorReporting()
        {
            // Both error-reporting routes return 403 unless the caller is logged in as an
            // administrator.
            if (!TryGetCurrentPrincipal(out var principal) || !principal.IsAdministrator)
                return Forbidden();

            _telemetryController.Value.GetTelemetryStatus(out var enabled, out var replyEmail);

            return Json(new InternalErrorReportingSettingsPart
            {
                InternalErrorReportingEnabled = enabled,
                ReplyEmail = replyEmail
            });
        }

        Response UpdateInternalErrorReporting()
        {
            if (!TryGetCurrentPrincipal(out var principal) || !principal.IsAdministrator)
                return Forbidden();

            var entity = this.ReadBody<InternalErrorReportingSettingsPart>();
            
            if (entity.InternalErrorReportingEnabled)
            {
                // Enabling passes the reply email through Normalize; disabling ignores the email
                // field.
                _telemetryController.Value.EnableTelemetry(Normalize(entity.ReplyEmail));
            }
            else
            {
                _telemetryController.Value.DisableTelemetry();
            }
            return HttpStatusCode.OK;
        }

        protected override Response GetSingle(string id)
        {
            // For example, "setting-isauthenticationenabled" becomes "isauthenticationenabled",
            // which matches IsAuthenticationEnabled through IgnoreCase. Unknown names return 404
            // before any permission check, even for anonymous callers.
            var name = ToSettingName(id);
            var settingProperty = typeof(Configuration).GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (settingProperty == null)
                return NotFound();

            if (!TryGetCurrentPrincipal(out var principal) || !principal.IsAdministrator)
            {
                // A non-administrator can read a setting only if its property carries
                // PublicSettingAttribute; anything else returns 403.
                var isPublic = settingProperty.GetCustomAttribute<PublicSettingAttribute>() != null;
                if (!isPublic)
                    return Forbidden();
            }
            var value = settingProperty.GetValue(_settings.Value.Current);

            var entity = new SettingEntity
            {
                Id = id,
                Name = name,
                Value = value
            };

            entity.Links = new LinkCollection
            {
                {"Self", Qualify("/" + id)}, 
                {"Group", Qualify("/resources")}
            };

            return Json(entity);
        }

        protected override Response Update(string id)
        {
            var entity = this.ReadBody<SettingEntity>();

            // The property is chosen by the Name in the body, while the response is read back
            // through the route id.
            var prop = typeof(Configuration).GetProperty(entity.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop == null)
                return NotFound();

            if (prop.Name == "IsAuthenticationEnabled" ||
                prop.Name == "RequireApiKeyForWritingEvents")
            {
                // Turning these on is refused under the single-user license; turning them off is
                // always accepted.
                if ((bool) entity.Value && _licenseTracker.Value.IsSingleUser)
                    return BadRequest("You're using the free single-user version of Seq; to purchase a license or request a trial that includes this feature, please visit https://vendor.example.");
            }

            if (prop.Name == "IsActiveDirectoryAuthentication" && (bool)entity.Value ||
                prop.Name == "AzureADTenantId" && !string.IsNullOrWhiteSpace((string)entity.Value))
            {
                // Enabling directory login or setting a tenant id requires a license that includes
                // directory support; clearing either is not checked.
                if (!_licenseTracker.Value.IncludesActiveDirectory)
                    return BadRequest("The current license does not support Active Directory authentication; to purchase a license or request a trial that includes this feature, please contact sales@vendor.example, or visit https://vendor.example for information.");
            }

            if (prop.Name == "AutomaticAccessADGroup" && !string.IsNullOrWhiteSpace((string)entity.Value))
            {
                // "DOMAIN\Group" splits into two non-blank pieces and passes; "Group" or "A\B\C"
                // fails. Because empty entries are dropped, a doubled backslash still counts as
                // one separator.
                var pieces = ((string) entity.Value).Split(new[]{'\\'}, StringSplitOptions.RemoveEmptyEntries);
                if(pieces.Any(string.IsNullOrWhiteSpace) || pieces.Length != 2)
                    return BadRequest("The automatically-provisioned Active Directory group must be in DOMAIN\\Group format.");
            }

            object value;
            // TimeSpan settings arrive as text, for example "01:30:00" gives 1 h 30 min. Every
            // other type goes through Convert.ChangeType, for example turning a JSON integer into
            // the property's numeric type.
            if (prop.PropertyType == typeof(TimeSpan))
                value = TimeSpan.Parse((string)Convert.ChangeType(entity.Value, typeof(string)));
            else
                value = Convert.ChangeType(entity.Value, prop.PropertyType);

            // The write happens inside SystemSettings.Update, which receives the mutation as a
            // callback.
            _settings.Value.Update(s => prop.SetValue(s, value));

            return GetSingle(id);
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();

            // Adds one link per setting name, using the same id format that GetSingle reverses.
            foreach (var name in _settings.Value.Current.Names)
            {
                group.Links.Add(name, Qualify("/" + ToSettingId(name)));
            }

            group.Links.Add("InternalErrorReporting", Qualify("/internal-error-reporting"));
            
            return group;
        }

        /// <summary>
        /// Ids are lowercase, so ToSettingName returns a lowercase name, and lookups depend on
        /// IgnoreCase.
        /// </summary>
        static string ToSettingId(string name) { return "setting-" + name.ToLowerInvariant(); }

        static string ToSettingName(string id) { return id.Replace("setting-", ""); }
    }
}
