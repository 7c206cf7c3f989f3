/*
 * Base for API controllers that own one collection at "api/<segment>". It builds links relative to
 * that collection and marks the response of every executed action as not cacheable. Qualify links
 * within this collection. QualifyIn and PathOf point at a sibling collection. An optional
 * parameters object fills template placeholders literally.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Api.Model;

namespace Seq.Web;

abstract class ResourceController : SeqAspNetCoreController
{
    readonly string _collectionPathSegment;

    protected ResourceController(string collectionPathSegment)
    {
        _collectionPathSegment = collectionPathSegment;
    }

    public override void OnActionExecuted(ActionExecutedContext context)
    {
        base.OnActionExecuted(context);
        // Runs after the base handler, so no-cache headers are applied to every action of every
        // derived controller.
        SetNoCache(context.HttpContext);
    }

    protected string ControllerPath => "api/" + _collectionPathSegment;

    protected Link Qualify(string relative, object parameters) => new Link(ControllerPath + relative).MakeLiteral(parameters);

    protected Link Qualify(string relative) => new Link(ControllerPath + relative);

    protected Link QualifyIn(string collection, string relative, object parameters) => new Link(PathOf(collection) + relative).MakeLiteral(parameters);

    protected Link QualifyIn(string collection, string relative) => new Link(PathOf(collection) + relative);
    /// <summary>
    /// A plain string replace. For example, segment "signals" with collection "users" turns
    /// "api/signals" into "api/users".
    /// </summary>
    protected string PathOf(string collection) => ControllerPath.Replace(_collectionPathSegment, collection);

    protected IActionResult GetResourceDescription()
    {
        var group = DescribeResourceGroup();
        return Json(group, false);
    }

    /// <summary>
    /// Advertises the collection's standard routes: its own description, the item listing, the
    /// per-item template with {id}, and the template for new entities.
    /// </summary>
    protected virtual ResourceGroup DescribeResourceGroup()
    {
        var group = new ResourceGroup();
        group.Links.Add("Self", Qualify("/resources"));
        group.Links.Add("Items", Qualify(""));
        group.Links.Add("Item", Qualify("/{id}"));
        group.Links.Add("Template", Qualify("/template"));
        return group;
    }
}
