/*
 * Marker for actions that exempts their POSTs from the JSON content-type requirement.
 */
using Microsoft.AspNetCore.Mvc.Filters;

namespace Seq.Web.Security;

[AttributeUsage(AttributeTargets.Method)]
public class WeakenCsrfContentTypeRestriction : ActionFilterAttribute {}
