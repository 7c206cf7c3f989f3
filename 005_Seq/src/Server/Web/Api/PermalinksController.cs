/*
 * Manages permalinks, each linking an owner user id to an event id and a copy of that event's CLEF
 * document taken at creation. Principals without Project permission are limited to their own
 * permalinks: ToEntity, ToNewDocument, OnRemoving and Items each compare the owner id with the
 * current principal and fail with 403. Creating a permalink looks the event up through
 * EventsController. The same controller turns the stored CLEF copy back into an event entity when
 * a read asks for includeEvent. Listings can be filtered by ownerId and are ordered newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Seq.Api.Model;
using Seq.Api.Model.Permalinks;
using Seq.Api.Model.Users;
using Seq.Data;
using Seq.Data.Permalinks;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Server.Web.Api.Shared;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api
{
    [Route("api/permalinks")]
    class PermalinksController : EntityResourceController<PermalinkEntity, Permalink>
    {
        /// <summary>
        /// Lazy, so EventsController is only built when a permalink is created or an event is
        /// included in a read.
        /// </summary>
        readonly Lazy<EventsController> _events;

        public PermalinksController(Lazy<EventsController> events)
        {
            _events = events;
        }

        [HttpGet, Route(""), Demand(Permission.Read, Verify = "Non-`Project` principals can only view their own permalinks.")]
        public IActionResult GetMany()
        {
            return GetManyEntities();
        }

        [HttpPost, Route(""), Demand(Permission.Write, Verify = "Non-`Project` principals can only create permalinks for themselves.")]
        public IActionResult Create()
        {
            return CreateEntity();
        }

        [HttpGet, Route("{id}"), Demand(Permission.Read, Verify = "Non-`Project` principals can only retrieve their own permalinks.")]
        public IActionResult GetSingle(string id)
        {
            return GetSingleEntity(id);
        }

        [HttpDelete, Route("{id}"), Demand(Permission.Write, Verify = "Non-`Project` principals can only remove their own permalinks.")]
        public IActionResult Remove(string id)
        {
            return RemoveEntity(id);
        }

        [HttpGet, Route("template"), Demand(Permission.Write)]
        public IActionResult GetTemplate()
        {
            return GetTemplateEntity();
        }

        [HttpGet, Route("resources"), Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            // The Items and Item links are replaced with URI templates that advertise the optional
            // query parameters read in Items and ToEntity.
            group.Links.Remove("Items");
            group.Links.Add("Items", Qualify("/{?ownerId,includeEvent,renderEvent}"));
            group.Links.Remove("Item");
            group.Links.Add("Item", Qualify("/{id}{?includeEvent,renderEvent}"));
            return group;
        }

        protected override PermalinkEntity ToEntity(Permalink document)
        {
            // The ownership check runs before any mapping, so a non-Project caller gets 403
            // instead of any field of another user's permalink.
            if (!CurrentPrincipalHasPermission(Permission.Project) && CurrentPrincipal.Id != document.OwnerId)
                throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);

            var entity = base.ToEntity(document);

            // Both flags come from the query string. renderEvent only has an effect when
            // includeEvent is true.
            var includeEvent = DefaultedBoolQuery("includeEvent");
            var renderEvent = DefaultedBoolQuery("renderEvent");

            entity.OwnerId = document.OwnerId;
            entity.EventId = document.EventId;
            entity.CreatedUtc = document.CreatedUtc;

            entity.Links.Add("Owner", QualifyFor<UserEntity>("/" + document.OwnerId));

            if (includeEvent)
            {
                // The event is rebuilt from the CLEF copy stored in the permalink, not fetched
                // again by id.
                entity.Event = _events.Value.ClefDocumentToEntity(document.ClefDocument, document.EventId, renderEvent);
            }

            return entity;
        }

        protected override Permalink ToNewDocument(PermalinkEntity entity)
        {
            // Both ids must be given before the ownership check and the event lookup run.
            RequireId<User>(entity.OwnerId);
            RequireId("event", entity.EventId);
            // A non-Project principal may create permalinks only with their own id as owner. A
            // Project principal may name any owner.
            if (!CurrentPrincipalHasPermission(Permission.Project) && entity.OwnerId != CurrentPrincipal.Id)
                throw new BadRequestException("Permalinks may only be created by their owner.", HttpStatusCode.Forbidden);

            // The event must exist and be visible to the current principal. The CLEF document
            // returned here is what the permalink keeps.
            if (!_events.Value.TryGetClefDocument(entity.EventId, true, CurrentPrincipal, out var clefDocument))
                throw new BadRequestException("The event `" + entity.EventId + "` does not exist or is not visible to the current user.", HttpStatusCode.BadRequest);

            var document = new Permalink(entity.OwnerId, entity.EventId, clefDocument);
            // Remaining entity fields go through the same mapping that updates use.
            ToExistingDocument(entity, document);
            return document;
        }
        
        protected override void OnRemoving(Permalink document)
        {
            // The same owner rule as creation applies before the base removal runs.
            if (!CurrentPrincipalHasPermission(Permission.Project) && document.OwnerId != CurrentPrincipal.Id)
                throw new BadRequestException("Permalinks may only be removed by their owner.", HttpStatusCode.Forbidden);

            base.OnRemoving(document);
        }

        protected override IEnumerable<Permalink> Items()
        {
            var items = base.Items();

            // Converting StringValues to string gives null when the parameter is absent and joins
            // repeated values with commas.
            var ownerId = (string)Request.Query["ownerId"];
            if (!string.IsNullOrEmpty(ownerId))
            {
                // A non-Project caller may filter only by their own id. Project callers may filter
                // by any user id that passes RequireId.
                if (!CurrentPrincipalHasPermission(Permission.Project) && CurrentPrincipal.Id != ownerId)
                    throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);

                RequireId<User>(ownerId);
                items = items.Where(f => f.OwnerId == ownerId);
            }
            else if (!CurrentPrincipalHasPermission(Permission.Project))
            {
                throw new BadRequestException("A user id must be specified.", HttpStatusCode.Forbidden);
            }
            
            // Newest first, ordered by creation time.
            return items.OrderByDescending(f => f.CreatedUtc);
        }
    }
}
