/*
 * Exposes roles as a read-only collection of list, single lookup and resource description, each
 * needing Read except the public description. ToEntity copies title and description and converts
 * the stored permissions into their API form, and DescribeResourceGroup drops the Template link
 * because this controller has no template endpoint.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Seq.Api;
using Seq.Api.Model;
using Seq.Api.Model.Security;
using Seq.Data.Security;
using Permission = Seq.Data.Security.Permission;
using Seq.Web.Security;
using Seq.Web.Api.Shared;

namespace Seq.Web.Api
{
    [Route("api/roles")]
    class RolesController : EntityResourceController<RoleEntity, Role>
    {
        [HttpGet]
        [Route("")]
        [Demand(Permission.Read)]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpGet]
        [Route("{id}")]
        [Demand(Permission.Read)]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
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
            var g = base.DescribeResourceGroup();
            g.Links.Remove("Template");
            return g;
        }
        
        protected override RoleEntity ToEntity(Role document)
        {
            var entity = base.ToEntity(document);
            entity.Title = document.Title;
            entity.Permissions = document.Permissions.ToApiPermissions();
            entity.Description = document.Description;

            return entity;
        }
    }
}
