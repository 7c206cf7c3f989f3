/*
 * Serves HTTP endpoints for hosted apps on top of a generic entity resource module: uploading
 * assembly bytes into an app document, installing a package from a feed, and updating an installed
 * package. ToEntity turns stored HostedApp documents into AppEntity API shapes and adds links to
 * the update, assembly and instance-template routes. ToNewDocument and ToExistingDocument map
 * entities back into documents. Removing an app unloads each of its instances through the app
 * runner and deletes their storage, but only when the base removal succeeds; saving an app reloads
 * each of its instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Apps;
using Seq.Server.Data;
using Seq.Server.Data.Documents.Apps;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Apps.Storage;
using Seq.Server.Features.Installation;
using Flare;
using Draritro;
using Serilog;

namespace Seq.Server.Web.Api
{
    class AppsModule : EntityResourceModule<AppEntity, HostedApp>
    {
        /// <summary>
        /// Held as Lazy, so each service is resolved only when a handler first reads its Value.
        /// </summary>
        readonly Lazy<IAppRunner> _appRunner;
        readonly Lazy<IAppPackageInstaller> _installer;
        readonly Lazy<IAppData> _appData;

        public AppsModule(
            Lazy<IAppRunner> appRunner,
            Lazy<IAppPackageInstaller> installer,
            Lazy<IAppData> appData)
        {
            _appRunner = appRunner;
            _installer = installer;
            _appData = appData;
            // Routes are relative to the module's base path; PUT means a repeated upload under the
            // same name replaces that assembly's bytes.
            Put["/{id}/assemblies/{assemblyName}"] = p => UploadAssembly(p.id, p.assemblyName);

            // feedId, packageId and version come from the query string rather than the route, and
            // version may be omitted.
            Post["/install"] = p => InstallPackage(Request.Query.feedId, Request.Query.packageId, Request.Query.version);
            // force is true only when the query value equals "true" ignoring case; any other
            // value, or no value, gives false.
            Post["/{id}/update"] = p => UpdatePackage(p.id, Request.Query.version, "true".Equals(Request.Query.force, StringComparison.OrdinalIgnoreCase));
        }

        Response InstallPackage(string feedId, string packageId, string version)
        {
            try
            {
                if (string.IsNullOrEmpty(feedId))
                    return BadRequest("A feed ID is required.");

                if (string.IsNullOrEmpty(packageId))
                    return BadRequest("A package ID is required.");

                // An empty or missing version is passed to the installer as null rather than as an
                // empty string.
                var installedApp = _installer.Value.InstallPackage(feedId, packageId, string.IsNullOrEmpty(version) ? null : version);

                return Json(ToEntity(installedApp));
            }
            catch (FlareException)
            {
                // These three exception types are rethrown unchanged so they keep their type; only
                // other exceptions reach the logging and wrapping branch below.
                throw;
            }
            catch (BadRequestException)
            {
                throw;
            }
            catch (NotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to install package {PackageId} v{PackageVersion} from {FeedId}", packageId, version, feedId);

                // Work around a typo in NuGet
                var exMessage = ex.Message;
                if (exMessage.StartsWith("An error occurred while loading packages from'"))
                {
                    // For example, a message starting "...packages from'X'" becomes "...packages
                    // from 'X'"; Replace rewrites every occurrence of the text, not only the
                    // leading one.
                    exMessage = exMessage.Replace("An error occurred while loading packages from'", "An error occurred while loading packages from '");
                }

                // Only the message, possibly corrected, reaches the caller; the original exception
                // object survives only in the log entry above.
                throw new FlareException(exMessage);
            }
        }
        
        Response UpdatePackage(string appId, string version, bool force)
        {
            try
            {
                if (string.IsNullOrEmpty(appId))
                    return BadRequest("An app ID is required.");

                // Same null mapping as install: an empty version becomes null.
                var installedApp = _installer.Value.UpdatePackage(appId, string.IsNullOrEmpty(version) ? null : version, force);

                return Json(ToEntity(installedApp));
            }
            catch (FlareException)
            {
                throw;
            }
            catch (BadRequestException)
            {
                throw;
            }
            catch (NotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to update package for {AppId} to {PackageVersion} (forced: {IsForced})", appId, version, force);
                // Unlike the install path, the message is passed on without any rewriting.
                throw new FlareException(ex.Message);
            }
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var resourceGroup = base.DescribeResourceGroup();
            // Adds an InstallPackage link template whose query parameters match the ones the
            // install route reads.
            resourceGroup.Links["InstallPackage"] = Qualify("/install{?feedId,packageId,version}", true);
            return resourceGroup;
        }

        protected override AppEntity ToEntity(HostedApp document)
        {
            var entity = base.ToEntity(document);
            entity.AllowReprocessing = document.AllowReprocessing;
            // Only assembly names are exposed; the code bytes stay in the document and are sent in
            // through the Assembly link.
            entity.AssemblyNames = document.Assemblies.Select(a => a.AssemblyName).ToList();
            entity.MainReactorTypeName = document.MainReactorTypeName;
            entity.Name = document.Name;
            entity.Description = document.Description;
            entity.AvailableSettings = document.AvailableSettings.Select(MapToAppSettingPart).ToList();
            // The instance template link is built against the appinstances module, with this app's
            // id filled into the query.
            entity.Links.Add("InstanceTemplate", QualifyIn("appinstances", "/template{?appId}", new { appId = document.Id }));
            entity.Links.Add("Assembly", Qualify("/" + document.Id + "/assemblies/{assemblyName}", true));
            // Package details and the UpdatePackage link appear only when the document has package
            // information.
            if (document.Package != null)
            {
                entity.Package = new AppPackagePart
                {
                    NuGetFeedId = document.Package.NuGetFeedId,
                    PackageId = document.Package.PackageId,
                    Version = document.Package.Version,
                    Authors = document.Package.Authors,
                    IconUrl = UrlToString(document.Package.IconUrl),
                    LicenseUrl = UrlToString(document.Package.LicenseUrl),
                    UpdateAvailable = document.Package.UpdateAvailable
                };
                entity.Links.Add("UpdatePackage", Qualify("/" + document.Id + "/update{?version,force}", true));
            }
            return entity;
        }

        private static string UrlToString(Uri urlOrNull)
        {
            if (urlOrNull == null) return null;
            return urlOrNull.ToString();
        }

        protected override HostedApp ToNewDocument(AppEntity entity)
        {
            // The second constructor argument is null; every other field, including the assembly
            // list, is then set by ToExistingDocument.
            var document = new HostedApp(entity.Name, null, entity.MainReactorTypeName);
            ToExistingDocument(entity, document);
            return document;
        }

        protected override void ToExistingDocument(AppEntity entity, HostedApp document)
        {
            document.AllowReprocessing = entity.AllowReprocessing;
            document.AvailableSettings = entity.AvailableSettings.Select(s =>
            {
                // A missing Type defaults to Text; otherwise the string must name an
                // AppSettingType member, case-sensitively, or Enum.Parse throws.
                var type = string.IsNullOrEmpty(s.Type) ? 
                    AppSettingType.Text : 
                    (AppSettingType) Enum.Parse(typeof(AppSettingType), s.Type);

                return new AppSetting(s.Name, s.IsOptional)
                {
                    DisplayName = s.DisplayName,
                    HelpText = s.HelpText,
                    Type = type,
                };
            }).ToList();
            // Assemblies can't be added through the entity; the list is only filtered, so dropping
            // a name from AssemblyNames deletes that assembly and unknown names are ignored.
            document.Assemblies = document.Assemblies.Where(a => entity.AssemblyNames.Contains(a.AssemblyName)).ToList();
            document.MainReactorTypeName = entity.MainReactorTypeName;
            document.Name = entity.Name;
            document.Description = entity.Description;
        }

        protected override Response Remove(string id)
        {
            var instances = GetInstances(id);

            var result = base.Remove(id);

            // A status code below 300 counts as success; after a failed removal the instances are
            // left untouched.
            if ((int)result.StatusCode < 300)
            {
                foreach (var instance in instances)
                {
                    // Each instance gets its own try so one failure doesn't stop cleanup of the
                    // rest; if Unload throws, RemoveStorage is skipped for that instance.
                    try
                    {
                        _appRunner.Value.Unload(instance.Id);
                        _appData.Value.RemoveStorage(instance);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed to remove storage for {AppInstanceId}", instance.Id);
                    }
                }
            }

            return result;
        }

        protected override void OnUpdated(HostedApp document)
        {
            foreach (var instance in GetInstances(document.Id))
            {
                // Every instance of the app is reloaded, with a null second argument, so it picks
                // up the changed document before the base update handling runs.
                _appRunner.Value.Reload(instance.Id, null);
            }

            base.OnUpdated(document);
        }

        IEnumerable<AppInstance> GetInstances(string documentId)
        {
            // Enumerates all AppInstance documents in the session and keeps those whose AppId
            // equals the given id.
            return DocumentSession.Enumerate<AppInstance>().Where(inst => inst.Value.AppId == documentId).Select(inst => inst.Value);
        }

        Response UploadAssembly(string appId, string assemblyName)
        {
            var stream = new MemoryStream();
            // Accepts either a single uploaded file or the raw request body; SingleOrDefault
            // throws if more than one file is sent.
            var httpFile = Request.Files.SingleOrDefault();
            if (httpFile != null)
                httpFile.Value.CopyTo(stream);
            else
                Request.Body.CopyTo(stream);

            var assemblyCode = stream.ToArray();

            var app = DocumentSession.Load<HostedApp>(appId);
            // Names are compared with ordinal ==; a match has its bytes replaced, otherwise a new
            // assembly is appended.
            var assembly = app.Assemblies.SingleOrDefault(a => a.AssemblyName == assemblyName);
            if (assembly != null)
            {
                assembly.Code = assemblyCode;
            }
            else
            {
                var newAssembly = new AppAssembly(assemblyName, assemblyCode);
                app.Assemblies.Add(newAssembly);
            }

            DocumentSession.Update(app);

            return new Response();
        }

        protected override bool IsAuthorized()
        {
            // Reports the module as authorized only for administrator principals.
            return CurrentPrincipal.IsAdministrator;
        }

        public static AppSettingPart MapToAppSettingPart(AppSetting appSetting)
        {
            return new AppSettingPart
            {
                Name = appSetting.Name,
                IsOptional = appSetting.IsOptional,
                DisplayName = appSetting.DisplayName ?? appSetting.Name,
                HelpText = appSetting.HelpText,
                Type = appSetting.Type.ToString(),
            };
        }
    }
}
