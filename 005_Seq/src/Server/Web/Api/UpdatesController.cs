/*
 * Exposes newer available versions of the server as read-only update resources for principals with
 * System permission. GetMany loads every stored LatestAvailableVersion document and keeps those
 * whose numeric version is greater than this assembly's version, while GetSingle returns one by id
 * whatever its version. ToEntity turns each document into an entity with self, group and download
 * links.
 */
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Updates;
using Seq.Data.Security;
using Seq.Data.Updates;
using Seq.Server.Web.Security;
using System;
using System.Linq;

namespace Seq.Server.Web.Api
{
    [Route("api/updates")]
    class UpdatesController : ResourceController
    {
        public UpdatesController() : base("updates")
        {
        }

        [HttpGet, Route("resources")]
        [Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var result = base.DescribeResourceGroup();
            // No template link is offered because this controller has no create action.
            result.Links.Remove("Template");
            return result;
        }

        [HttpGet, Route("")]
        [Demand(Permission.System)]
        public IActionResult GetMany()
        {
            // The running assembly's version is the baseline; only strictly greater versions are
            // listed.
            var triggerVersion = typeof(UpdatesController).Assembly.GetName().Version;
            var available = DocumentSession.LoadAll<LatestAvailableVersion>()
                .Where(v => GetNumericVersion(v.Version) > triggerVersion);

            var entities = available
                .Select(ToEntity);

            return Json(entities.ToArray());
        }

        [HttpGet, Route("{id}")]
        [Demand(Permission.System)]
        public IActionResult GetSingle(string id)
        {
            LatestAvailableVersion update;
            if (!DocumentSession.TryLoad(id, out update))
                return NotFound();

            var entity = ToEntity(update);
            return Json(entity);
        }

        AvailableUpdateEntity ToEntity(LatestAvailableVersion document)
        {
            var entity = new AvailableUpdateEntity();
            entity.Id = document.Id;
            entity.Description = "Seq " + document.Version;
            entity.Links.Add("Self", Qualify("/{id}", new { document.Id }));
            entity.Links.Add("Group", Qualify("/resources"));
            entity.Links.Add("Browse", new Link("https://downloads.example/download"));
            return entity;
        }

        static Version GetNumericVersion(string semver)
        {
            // Null maps to version 0.0, which is never greater than the running version.
            if (semver == null) return new Version();
            // Any prerelease suffix from the first dash on is dropped before parsing, so
            // 5.1.300-dev becomes 5.1.300. That three-part result has an undefined revision, which
            // compares below 0, so it is not newer than an assembly version of 5.1.300.0.
            var dash = semver.IndexOf('-');
            return Version.Parse((dash == -1 ? semver : semver.Substring(0, dash)));
        }
    }
}
