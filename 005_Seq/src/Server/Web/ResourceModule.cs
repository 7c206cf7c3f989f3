/*
 * Base Nancy module mounted at "api/" plus the collection name. It wires the standard collection
 * and item routes to virtual handlers, each answering 404 until a subclass overrides it. It builds
 * links relative to its own path or a sibling collection's path, and describes the collection's
 * links at /resources. It adds a step after every response and lets only administrators make
 * non-GET requests.
 */
using System;
using Nancy;
using Seq.Api.Model;

namespace Seq.Server.Web
{
    abstract class ResourceModule : SeqNancyModule
    {
        // The expected string is:
        // /api/:resource/:id

        protected ResourceModule(string collection) : base("api/" + collection)
        {
            _collection = collection;

            Get["/"] = _ => GetMany();
            Get["/resources"] = _ => GetResources();
            Get["/template"] = _ => GetTemplate();

            Post["/"] = _ => Create();

            // The route's id segment is passed on as a string. Update and Remove use the same
            // segment.
            Get["/{id}"] = p => GetSingle((string) p.id);
            Put["/{id}"] = p => Update((string) p.id);
            Delete["/{id}"] = p => Remove((string) p.id);

            // Appended to the After pipeline, so SetNoCache runs once the route handler has
            // produced its response.
            After.AddItemToEndOfPipeline(SetNoCache);
        }

        protected virtual Response GetMany()
        {
            return NotFound();
        }

        protected virtual Response GetTemplate()
        {
            return NotFound();
        }

        protected virtual Response Create()
        {
            return NotFound();
        }

        protected virtual Response GetSingle(string id)
        {
            return NotFound();
        }

        protected virtual Response Update(string id)
        {
            return NotFound();
        }

        protected virtual Response Remove(string id)
        {
            return NotFound();
        }

        Response GetResources()
        {
            var resources = DescribeResourceGroup();
            return Json(resources);
        }

        /// <summary>
        /// The parameters overload fills a templated path such as "/{id}", while the bool overload
        /// marks the path as literal or not.
        /// </summary>
        protected Link Qualify(string relative, object parameters)
        {
            return new Link(ModulePath + relative, parameters);
        }

        protected Link Qualify(string relative, bool isLiteral = true)
        {
            return new Link(ModulePath + relative, isLiteral);
        }

        protected Link QualifyIn(string collection, string relative, object parameters)
        {
            return new Link(PathOf(collection) + relative, parameters);
        }

        protected Link QualifyIn(string collection, string relative, bool isLiteral = true)
        {
            return new Link(PathOf(collection) + relative, isLiteral);
        }

        /// <summary>
        /// Set once in the constructor and read only by PathOf.
        /// </summary>
        readonly string _collection;

        protected string PathOf(string collection)
        {
            // Replace swaps every occurrence of this collection's name in ModulePath. For a module
            // at "api/signals", PathOf("users") gives "api/users".
            return ModulePath.Replace(_collection, collection);
        }

        protected virtual ResourceGroup DescribeResourceGroup()
        {
            var result = new ResourceGroup();
            result.Links.Add("Self", Qualify("/resources", true));
            // "Items" is the module path itself, where GET lists and POST creates. "Item" is the
            // templated "/{id}".
            result.Links.Add("Items", Qualify("", true));
            result.Links.Add("Item", Qualify("/{id}", true));
            result.Links.Add("Template", Qualify("/template", true));
            return result;
        }

        protected override bool IsAuthorized()
        {
            // Entity collections are readable by any logged in user (currently), but can only be
            // modified by members of the Administrators group.

            return CurrentPrincipal.IsAdministrator ||
                Request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase);
        }
    }
}
