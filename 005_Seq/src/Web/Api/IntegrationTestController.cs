/*
 * Exposes one endpoint under the IntegrationTest feature flag. It requires only Public permission
 * and returns a resource group whose single Self link points back to this same endpoint.
 */
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Data.Security;
using Seq.Features.Flags;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/integrationtest")]
[SeqApiController(BehindFlag = FeatureFlag.IntegrationTest)]
sealed class IntegrationTestController(
    ) : SeqAspNetCoreController
{
    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        var resources = new ResourceGroup();
        resources.Links.Add("Self", new("api/integrationtest/resources"));
        
        return Json(resources);
    }
}
