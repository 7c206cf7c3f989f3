/*
 * Method-only marker attribute: an action filter whose empty body overrides nothing.
 */
using Microsoft.AspNetCore.Mvc.Filters;

namespace Seq.Server.Web.Security;

[AttributeUsage(AttributeTargets.Method)]
public class AllowInsecureCsrfPost : ActionFilterAttribute;
