/*
 * Base for API controllers rooted at "api/{collection}". It builds hypermedia links relative to
 * that root and calls SetNoCache on every action's result after the action runs.
 * DescribeResourceGroup advertises the Self, Items, Item and Template links that subclasses may
 * extend.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Api.Model;

namespace Seq.Server.Web;

abstract class ResourceController : SeqAspNetCoreController
{
	readonly string _collection;

	protected ResourceController(string collection)
	{
		_collection = collection;
	}

	public override void OnActionExecuted(ActionExecutedContext context)
	{
		base.OnActionExecuted(context);
		SetNoCache(context.HttpContext);
	}

	protected string ControllerPath => "api/" + _collection;

	/// <summary>
	/// MakeLiteral fills placeholders such as "{id}" from the properties of the parameters object.
	/// </summary>
	protected Link Qualify(string relative, object parameters)
	{
		return new Link(ControllerPath + relative)
			.MakeLiteral(parameters);
	}

	protected Link Qualify(string relative)
	{
		return new Link(ControllerPath + relative);
	}

	protected Link QualifyIn(string collection, string relative, object parameters)
	{
		return new Link(PathOf(collection) + relative)
			.MakeLiteral(parameters);
	}

	protected Link QualifyIn(string collection, string relative)
	{
		return new Link(PathOf(collection) + relative);
	}

	/// <summary>
	/// Swaps this collection's name for another in the root path, for example "api/signals" with
	/// "users" gives "api/users".
	/// </summary>
	protected string PathOf(string collection)
	{
		return ControllerPath.Replace(_collection, collection);
	}

	protected IActionResult GetResourceDescription()
	{
		var group = DescribeResourceGroup();
		return Json(group);
	}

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
