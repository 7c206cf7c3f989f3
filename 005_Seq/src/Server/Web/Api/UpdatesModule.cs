/*
 * Lists available product updates stored as LatestAvailableVersion documents and returns only
 * those newer than the running assembly. It also serves a single update by document id, without
 * that version filter. Each update is shaped into an AvailableUpdateEntity with Self, Group and
 * Browse links. The group description omits the Template link.
 */
using System.Linq;
using Nancy;
using Nancy.Responses.Negotiation;
using Seq.Api.Model;
using Seq.Api.Model.Updates;
using Seq.Server.Data.Documents.Updates;

namespace Seq.Server.Web.Api
{
    class UpdatesModule : ResourceModule
    {
        public UpdatesModule()
            : base("updates")
        {
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            group.Links.Remove("Template");
            return group;
        }

        protected override Response GetMany()
        {
            // Loads every LatestAvailableVersion document and keeps those whose numeric version is
            // greater than the assembly version of this server.
            var updates = DocumentSession
                .Enumerate<LatestAvailableVersion>(path: null)
                .Select(d => d.Value)
                .Where(v => GetNumericVersion(v.Version) > typeof(UpdatesModule).Assembly.GetName().Version)
                .Select(ToEntity);

            return Json(updates.ToArray());
        }

        protected override Response GetSingle(string id)
        {
            LatestAvailableVersion doc;
            // A missing id returns 404.
            if (!DocumentSession.TryLoad(id, out doc))
                return NotFound();

            var entity = ToEntity(doc);
            return Json(entity);
        }

        AvailableUpdateEntity ToEntity(LatestAvailableVersion document)
        {
            var result = new AvailableUpdateEntity
            {
                Id = document.Id,
                Description = "Seq " + document.Version
            };

            result.Links.Add("Self", Qualify("/{id}", new { id = document.Id }));
            result.Links.Add("Group", Qualify("/resources"));
            result.Links.Add("Browse", new Link("https://vendor.example/Download"));

            return result;
        }

        /// <summary>
        /// Strips any prerelease suffix before parsing, so "5.1.300-pre" compares as 5.1.300. A
        /// null version yields 0.0, which is never newer than the running build.
        /// </summary>
        System.Version GetNumericVersion(string semver)
        {
            if (semver == null)
                return new System.Version();

            var dash = semver.IndexOf('-');
            if (dash == -1)
                return System.Version.Parse(semver);

            return System.Version.Parse(semver.Substring(0, dash));
        }
    }
}
