/*
 * Serves the api/updates endpoints, which read stored latest-available-version documents and
 * return them as update entities with Self, Group and Browse links. The list endpoint keeps only
 * versions newer than the running assembly.
 */
using System;
using System.Linq;
using Seq.Api.Model;
using Seq.Api.Model.Updates;
using Seq.Web.Security;
using Seq.Data.Security;
using Seq.Data.Updates;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Web.Api
{
    [Route("api/updates")]
    class UpdatesController : ResourceController
    {
        public UpdatesController()
            : base("updates")
        {
        }

        [HttpGet]
        [Route("resources")]
        [Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var result = base.DescribeResourceGroup();
            // The inherited group description keeps all its other links; only Template is dropped.
            result.Links.Remove("Template");
            return result;
        }

        [HttpGet]
        [Route("")]
        [Demand(Permission.System)]
        public IActionResult GetMany()
        {
            // Compares numerically against the running assembly's version and keeps only strictly
            // newer releases.
            var availableVersions = DocumentSession.LoadAll<LatestAvailableVersion>()
                .Where(v => GetNumericVersion(v.Version) > typeof(UpdatesController).Assembly.GetName().Version);
            var entities = availableVersions.Select(ToEntity);
            
            return Json(entities.ToArray(), false);
        }

        [HttpGet]
        [Route("{id}")]
        [Demand(Permission.System)]
        public IActionResult GetSingle(string id)
        {
            LatestAvailableVersion document;
            // Unlike GetMany, there is no version filter here, so an older stored version is still
            // returned by its id.
            if (!DocumentSession.TryLoad(id, out document))
                return NotFound();

            var entity = ToEntity(document);
            return Json(entity, false);
        }

        AvailableUpdateEntity ToEntity(LatestAvailableVersion document)
        {
            var resource = new AvailableUpdateEntity();
            resource.Id = document.Id;
            resource.Description = "Seq " + document.Version;
            resource.Links.Add("Self", Qualify("/{id}", new { id = document.Id }));
            resource.Links.Add("Group", Qualify("/resources"));
            resource.Links.Add("Browse", new Link("https://galvavo.co/download"));

            return resource;
        }

        static Version GetNumericVersion(string semver)
        {
            // An empty Version (0.0) is below any assembly version, so documents without a version
            // never pass GetMany's filter.
            if (semver == null) return new Version();
            var dash = semver.IndexOf('-');
            // The pre-release suffix is cut off, so "4.2.1-pre" parses as 4.2.1. Version.Parse
            // throws on malformed text.
            return Version.Parse(dash == -1 ? semver : semver.Substring(0, dash));
        }
    }
}
