/*
 * Serves permalink records over HTTP, each tying an owner user to one event and holding the event
 * document captured when the permalink was made. The action methods delegate to the inherited
 * entity helpers, which call back into the overrides here: Items for listing, ToEntity for output,
 * ToNewDocument for creation and OnRemoving for deletion. Each of those overrides applies the same
 * ownership rule: a principal without the Project permission may only see, create or remove
 * permalinks whose owner id equals its own id. Event lookup and rendering go through the injected
 * events controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Permalinks;
using Seq.Api.Model.Users;
using Seq.Data.Permalinks;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Web.Security;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace Seq.Web.Api
{
    [Route("api/permalinks")]
    class PermalinksController : EntityResourceController<PermalinkEntity, Permalink>
    {
        /// <summary>
        /// Wrapped in Lazy so the events controller is only resolved when a permalink is created or
        /// an event is included in a response.
        /// </summary>
        readonly Lazy<EventsController> _events;

        public PermalinksController(Lazy<EventsController> events)
        {
            _events = events;
        }

        [HttpGet]
        [Route("")]
        [Demand(Permission.Read, Verify = "Non-`Project` principals can only view their own permalinks.")]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpPost]
        [Route("")]
        [Demand(Permission.Write, Verify = "Non-`Project` principals can only create permalinks for themselves.")]
        public Task<IActionResult> Create()
        {
            return CreateEntityAsync();
        }

        [HttpGet]
        [Route("{id}")]
        [Demand(Permission.Read, Verify = "Non-`Project` principals can only retrieve their own permalinks.")]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpDelete]
        [Route("{id}")]
        [Demand(Permission.Write, Verify = "Non-`Project` principals can only remove their own permalinks.")]
        public IActionResult Remove(string id)
        {
            return RemoveEntity(id);
        }

        [HttpGet]
        [Route("template")]
        [Demand(Permission.Write)]
        public IActionResult GetTemplate()
        {
            return GetTemplateEntity();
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
            g.Links.Remove("Items");
            // Replaces the inherited link templates so clients can discover the ownerId filter and
            // the includeEvent and renderEvent flags that Items and ToEntity read from the query
            // string.
            g.Links.Add("Items", Qualify("/{?ownerId,includeEvent,renderEvent}"));
            g.Links.Remove("Item");
            g.Links.Add("Item", Qualify("/{id}{?includeEvent,renderEvent}"));
            return g;
        }

        protected override PermalinkEntity ToEntity(Permalink document)
        {
            // The ownership check runs before any mapping, so a non-Project caller asking for
            // another user's permalink gets 403 rather than a partial entity.
            if (!CurrentPrincipalHasPermission(Permission.Project) &&
                CurrentPrincipal.Id != document.OwnerId)
                throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);

            var e = base.ToEntity(document);

            var includeEvent = DefaultedBoolQuery("includeEvent");
            var renderEvent = DefaultedBoolQuery("renderEvent");

            e.OwnerId = document.OwnerId;
            e.EventId = document.EventId;
            e.CreatedUtc = document.CreatedUtc;

            e.Links.Add("Owner", QualifyFor<UserEntity>("/" + document.OwnerId));

            // The event is only built when includeEvent is set, and it comes from the document
            // stored on the permalink rather than from a fresh lookup; renderEvent is passed
            // through unchanged.
            if (includeEvent)
            {
                e.Event = _events.Value.ClefDocumentToEntity(document.ClefDocument, document.EventId, renderEvent);
            }

            return e;
        }

        protected override Permalink ToNewDocument(PermalinkEntity entity)
        {
            // Both ids are required before the ownership and event checks run.
            RequireId<User>(entity.OwnerId);
            RequireId("event", entity.EventId);

            if (!CurrentPrincipalHasPermission(Permission.Project) &&
                entity.OwnerId != CurrentPrincipal.Id)
                throw new BadRequestException("Permalinks may only be created by their owner.", HttpStatusCode.Forbidden);

            // The lookup is made as the current principal, so an event the caller cannot see is
            // reported as missing with 400, and the returned document is what the new permalink
            // keeps.
            if (!_events.Value.TryGetClefDocument(entity.EventId, true, CurrentPrincipal, out var clefDocument))
                throw new BadRequestException(
                    "The event `" + entity.EventId +
                    "` does not exist or is not visible to the current user.",
                    HttpStatusCode.BadRequest);

            var document = new Permalink(entity.OwnerId, entity.EventId, clefDocument);

            ToExistingDocument(entity, document);
            return document;
        }

        protected override void OnRemoving(Permalink document)
        {
            if (!CurrentPrincipalHasPermission(Permission.Project) && document.OwnerId != CurrentPrincipal.Id)
                throw new BadRequestException("Permalinks may only be removed by their owner.", HttpStatusCode.Forbidden);
            
            base.OnRemoving(document);
        }

        protected override IEnumerable<Permalink> Items()
        {
            var all = base.Items();
            var ownerId = (string)Request.Query["ownerId"];
            
            // With an ownerId, a non-Project caller may only name itself; without one, only
            // Project holders get the unfiltered list and everyone else gets 403.
            if (!string.IsNullOrEmpty(ownerId))
            {
                if (!CurrentPrincipalHasPermission(Permission.Project) && CurrentPrincipal.Id != ownerId)
                    throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);
                
                RequireId<User>(ownerId);
                all = all.Where(f => f.OwnerId == ownerId);
            }
            else if (!CurrentPrincipalHasPermission(Permission.Project))
            {
                throw new BadRequestException("A user id must be specified.", HttpStatusCode.Forbidden);
            }

            // Newest permalinks come first.
            return all.OrderByDescending(f => f.CreatedUtc);
        }
    }
}
