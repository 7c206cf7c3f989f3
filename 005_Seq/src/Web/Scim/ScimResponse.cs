/*
 * Builds SCIM responses. Json writes any payload with the shared SCIM serializer as
 * application/scim+json. Error wraps a status, an optional scimType and a detail in a
 * ScimErrorResource sent with that same status.
 */
using System.Globalization;
using System.Net;
using Newtonsoft.Json;
using Seq.Web.Scim.Model;

namespace Seq.Web.Scim;

static class ScimResponse
{
    public static JsonResponse Json(object payload, HttpStatusCode statusCode = HttpStatusCode.OK)
    {
        return new JsonResponse(ScimJsonSerializer.Instance, payload, false, statusCode, "application/scim+json");
    }

    public static JsonResponse Error(HttpStatusCode statusCode, string? scimType, string detail)
    {
        // Status holds the numeric code as an invariant-culture string, so NotFound becomes "404".
        var errorResource = new ScimErrorResource
        {
            Schemas = [ScimConstants.ErrorSchemaId],
            Status = ((int)statusCode).ToString(CultureInfo.InvariantCulture),
            ScimType = scimType,
            Detail = detail
        };

        return Json(errorResource, statusCode);
    }
}
