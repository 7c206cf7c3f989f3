/*
 * Read-only API for roles: list, fetch and resource description, with no create, update or delete
 * routes. Because there is no template route, the inherited Template link is removed.
 */
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Security;
using Seq.Data.Security;
using Seq.Server.Web.Api.Shared;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api
{
    [Route("api/roles")]
    class RolesController : EntityResourceController<RoleEntity, Role>
    {
        [HttpGet, Route(""), Demand(Permission.Read)]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpGet, Route("{id}"), Demand(Permission.Read)]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpGet, Route("resources"), Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            group.Links.Remove("Template");
            return group;
        }

        protected override RoleEntity ToEntity(Role document)
        {
            var entity = base.ToEntity(document);

            entity.Title = document.Title;
            // Stored permissions are converted to their API form before they are returned.
            entity.Permissions = document.Permissions.ToApiPermissions();
            entity.Description = document.Description;

            return entity;
        }
    }
}
