/*
 * Serves the SCIM 2.0 discovery documents: the service provider configuration, the single User
 * resource type and the User schema. Each is built as an anonymous object and written through
 * ScimJson. List endpoints wrap their one resource in a ScimListResponse, and the id endpoints
 * accept only the exact User identifiers. Any other GET, POST, PUT, PATCH or DELETE under scim/v2
 * falls through to catch-all routes that answer with a SCIM 404 body. Meta resolves each
 * document's location against GetApplicationBaseUrl, and every action carries
 * Demand(Permission.Organization).
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Seq.Data.Security;
using Seq.Features.Settings;
using Seq.Web.Scim.Model;
using Seq.Web.Security;

namespace Seq.Web.Scim;

[Route("scim/v2")]
[SeqApiController(NoResourceGroup = true)]
sealed class ScimDiscoveryController : ScimController
{
    public ScimDiscoveryController(Lazy<SystemSettings> settings) : base(settings)
    {
    }

    [HttpGet]
    [Route("ServiceProviderConfig")]
    [Demand(Permission.Organization)]
    public IActionResult GetServiceProviderConfig()
    {
        // Advertises that PATCH and filtering are supported, with filter results capped at
        // ScimConstants.MaxPageSize, while bulk, password change, sorting and ETags are not. Bulk
        // reports zero limits because it is off. The one authentication scheme describes the
        // bearer token as an API key holding the Organization permission.
        var resource = new
        {
            schemas = new[] { "urn:ietf:params:scim:schemas:core:2.0:ServiceProviderConfig" },
            patch = new { supported = true },
            bulk = new { supported = false, maxOperations = 0, maxPayloadSize = 0 },
            filter = new { supported = true, maxResults = ScimConstants.MaxPageSize },
            changePassword = new { supported = false },
            sort = new { supported = false },
            etag = new { supported = false },
            authenticationSchemes = new[]
            {
                new
                {
                    type = "oauthbearertoken",
                    name = "OAuth Bearer Token",
                    description = "Authentication using a bearer token; the token value is a Seq API key token holding the Organization permission."
                }
            },
            meta = Meta("ServiceProviderConfig", "ServiceProviderConfig")
        };

        return ScimJson(resource);
    }

    [HttpGet]
    [Route("ResourceTypes")]
    [Demand(Permission.Organization)]
    public IActionResult GetResourceTypes()
    {
        // The three counts are all 1 because UserResourceType is the only entry. Adding a resource
        // type means raising TotalResults and ItemsPerPage together, since one page starting at
        // index 1 holds the whole list.
        var resources = new ScimListResponse
        {
            TotalResults = 1,
            StartIndex = 1,
            ItemsPerPage = 1,
            Resources = [UserResourceType()]
        };

        return ScimJson(resources);
    }

    [HttpGet]
    [Route("ResourceTypes/{id}")]
    [Demand(Permission.Organization)]
    public IActionResult GetResourceType(string id)
    {
        // The ordinal comparison is case-sensitive, so ResourceTypes/User succeeds while
        // ResourceTypes/user or ResourceTypes/Group throws a 404 ScimException.
        if (!"User".Equals(id, StringComparison.Ordinal))
            throw new ScimException(HttpStatusCode.NotFound, null, $"Resource type `{id}` was not found.");

        return ScimJson(UserResourceType());
    }

    [HttpGet]
    [Route("Schemas")]
    [Demand(Permission.Organization)]
    public IActionResult GetSchemas()
    {
        var resources = new ScimListResponse
        {
            TotalResults = 1,
            StartIndex = 1,
            ItemsPerPage = 1,
            Resources = [UserSchema()]
        };

        return ScimJson(resources);
    }

    [HttpGet]
    [Route("Schemas/{id}")]
    [Demand(Permission.Organization)]
    public IActionResult GetSchema(string id)
    {
        // Only the exact core User schema URN is served; any other id, including a differently
        // cased URN, throws a 404 ScimException.
        if (!"urn:ietf:params:scim:schemas:core:2.0:User".Equals(id, StringComparison.Ordinal))
            throw new ScimException(HttpStatusCode.NotFound, null, $"Schema `{id}` was not found.");

        return ScimJson(UserSchema());
    }

    /// <summary>
    /// Catch-all for paths under scim/v2 that no more specific route claims. ASP.NET Core route
    /// precedence ranks literal segments above a {**unmatched} catch-all, so the discovery routes
    /// above still win. The same pattern repeats for each HTTP verb below.
    /// </summary>
    [HttpGet]
    [Route("{**unmatched}")]
    [Demand(Permission.Organization)]
    public IActionResult GetUnmatched()
    {
        return UnmatchedResource();
    }

    [HttpPost]
    [Route("{**unmatched}")]
    [Demand(Permission.Organization)]
    [WeakenCsrfContentTypeRestriction]
    public IActionResult PostUnmatched()
    {
        return UnmatchedResource();
    }

    [HttpPut]
    [Route("{**unmatched}")]
    [Demand(Permission.Organization)]
    public IActionResult PutUnmatched()
    {
        return UnmatchedResource();
    }

    [HttpPatch]
    [Route("{**unmatched}")]
    [Demand(Permission.Organization)]
    public IActionResult PatchUnmatched()
    {
        return UnmatchedResource();
    }

    [HttpDelete]
    [Route("{**unmatched}")]
    [Demand(Permission.Organization)]
    public IActionResult DeleteUnmatched()
    {
        return UnmatchedResource();
    }

    /// <summary>
    /// Returns the error result directly instead of throwing it. Request.Path is echoed in the
    /// detail, so a GET of /scim/v2/Groups names that path as not found.
    /// </summary>
    IActionResult UnmatchedResource()
    {
        return ScimResponse.Error(HttpStatusCode.NotFound, null, $"The resource `{Request.Path}` was not found on this server.");
    }

    /// <summary>
    /// Describes Users as the only resource type, pointing at the /Users endpoint and at the schema
    /// that UserSchema publishes.
    /// </summary>
    object UserResourceType()
    {
        return new
        {
            schemas = new[] { "urn:ietf:params:scim:schemas:core:2.0:ResourceType" },
            id = "User",
            name = "User",
            endpoint = "/Users",
            description = "Seq user accounts",
            schema = "urn:ietf:params:scim:schemas:core:2.0:User",
            meta = Meta("ResourceType", "ResourceTypes/User")
        };
    }

    /// <summary>
    /// Publishes userName (required and unique per server), displayName, emails with value, type
    /// and primary sub-attributes, and a boolean active flag.
    /// </summary>
    object UserSchema()
    {
        return new
        {
            schemas = new[] { "urn:ietf:params:scim:schemas:core:2.0:Schema" },
            id = "urn:ietf:params:scim:schemas:core:2.0:User",
            name = "User",
            description = "Seq user account",
            attributes = new[]
            {
                StringAttribute("userName", required: true, uniqueness: "server"),
                StringAttribute("displayName"),
                new
                {
                    name = "emails",
                    type = "complex",
                    multiValued = true,
                    required = false,
                    mutability = "readWrite",
                    returned = "default",
                    subAttributes = new object[]
                    {
                        StringAttribute("value"),
                        StringAttribute("type"),
                        new
                        {
                            name = "primary",
                            type = "boolean",
                            multiValued = false,
                            required = false,
                            mutability = "readWrite",
                            returned = "default"
                        }
                    }
                },
                new
                {
                    name = "active",
                    type = "boolean",
                    multiValued = false,
                    required = false,
                    mutability = "readWrite",
                    returned = "default"
                }
            },
            meta = Meta("Schema", "Schemas/urn:ietf:params:scim:schemas:core:2.0:User")
        };
    }

    /// <summary>
    /// The defaults give an optional, case-insensitive, non-unique single-valued string; userName
    /// overrides required and uniqueness.
    /// </summary>
    static object StringAttribute(string name, bool required = false, string uniqueness = "none")
    {
        return new
        {
            name,
            type = "string",
            multiValued = false,
            required,
            caseExact = false,
            mutability = "readWrite",
            returned = "default",
            uniqueness
        };
    }

    /// <summary>
    /// The location follows relative-URI resolution, so a base path ending in /seq/ keeps that
    /// segment before scim/v2, while one ending in /seq without the slash loses it.
    /// </summary>
    object Meta(string resourceType, string relativeLocation)
    {
        return new
        {
            resourceType,
            location = new Uri(GetApplicationBaseUrl(), $"scim/v2/{relativeLocation}").ToString()
        };
    }
}
