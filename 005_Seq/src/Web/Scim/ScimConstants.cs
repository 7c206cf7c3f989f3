/*
 * Gathers SCIM 2.0 protocol constants: the SCIM JSON media type, the standard URNs for the core
 * User, ServiceProviderConfig, ResourceType and Schema schemas, and the list response, patch and
 * error message schemas.
 */
namespace Seq.Web.Scim;

static class ScimConstants
{
    public const string MediaType = "application/scim+json";

    public const string UserSchemaId = "urn:ietf:params:scim:schemas:core:2.0:User";
    public const string ServiceProviderConfigSchemaId = "urn:ietf:params:scim:schemas:core:2.0:ServiceProviderConfig";
    public const string ResourceTypeSchemaId = "urn:ietf:params:scim:schemas:core:2.0:ResourceType";
    public const string SchemaSchemaId = "urn:ietf:params:scim:schemas:core:2.0:Schema";
    public const string ListResponseSchemaId = "urn:ietf:params:scim:api:messages:2.0:ListResponse";
    public const string PatchOpSchemaId = "urn:ietf:params:scim:api:messages:2.0:PatchOp";
    public const string ErrorSchemaId = "urn:ietf:params:scim:api:messages:2.0:Error";

    /// <summary>
    /// Upper bound on page size, 200 entries, for code that pages SCIM list results.
    /// </summary>
    public const int MaxPageSize = 200;
}
