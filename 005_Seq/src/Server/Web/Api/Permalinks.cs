/*
 * Serves pins, each linking an owner user to an event, as a resource that can be created, read and
 * deleted; updates are always rejected. IsAuthorized admits everyone, so ownership is enforced
 * inside each operation: non-administrators may read, create, list and remove only their own pins.
 * Reading can embed the pinned event through the events module, controlled by includeEvent and
 * renderEvent query flags that the resource group advertises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Permalinks;
using Seq.Api.Model.Users;
using Seq.Server.Data.Documents.Pins;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Web.Api
{
    class Permalinks : EntityResourceModule<PermalinkEntity, Permalink>
    {
        readonly Lazy<EventsModule> _events;

        public Permalinks(Lazy<EventsModule> events)
        {
            _events = events;
        }

        /// <summary>
        /// The base Items and Item links are replaced with templates that include the optional
        /// query parameters the handlers read.
        /// </summary>
        protected override ResourceGroup DescribeResourceGroup()
        {
            var resourceGroup = base.DescribeResourceGroup();
            resourceGroup.Links.Remove("Items");
            resourceGroup.Links.Add("Items", Qualify("/{?ownerId,includeEvent,renderEvent}", true));
            resourceGroup.Links.Remove("Item");
            resourceGroup.Links.Add("Item", Qualify("/{id}{?includeEvent,renderEvent}", true));
            return resourceGroup;
        }

        protected override PermalinkEntity ToEntity(Permalink document)
        {
            // This check runs before anything is built, so a request for another user's pin yields
            // 403 and no partial data.
            if (!CurrentPrincipal.IsAdministrator
                && CurrentPrincipal.Id != document.OwnerId)
                throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);

            var e = base.ToEntity(document);

            var includeEvent = DefaultedBoolQuery("includeEvent");
            var renderEvent = DefaultedBoolQuery("renderEvent");

            e.OwnerId = document.OwnerId;
            e.EventId = document.EventId;
            e.CreatedUtc = document.CreatedUtc;

            e.Links.Add("Owner", QualifyFor<UserEntity>("/" + document.OwnerId, relativeToRoot: true));

            // The event is fetched only on request. renderEvent is passed to TryGetEntity and has
            // no effect unless includeEvent is also set.
            if (includeEvent)
                e.Event = _events.Value.TryGetEntity(document.EventId, renderEvent);

            return e;
        }

        protected override Permalink ToNewDocument(PermalinkEntity entity)
        {
            // Both ids are validated before the ownership check, and ToExistingDocument then
            // applies the base class's copying to the new pin.
            RequireId<User>(entity.OwnerId);
            RequireId("event", entity.EventId);

            if (!CurrentPrincipal.IsAdministrator && entity.OwnerId != CurrentPrincipal.Id)
                throw new BadRequestException("Pins may only be created by their owner.", HttpStatusCode.Forbidden);

            var document = new Permalink(entity.OwnerId, entity.EventId);
            ToExistingDocument(entity, document);
            return document;
        }

        protected override void OnRemoving(Permalink document)
        {
            if (!CurrentPrincipal.IsAdministrator && document.OwnerId != CurrentPrincipal.Id)
                throw new BadRequestException("Pins may only be removed by their owner.", HttpStatusCode.Forbidden);

            base.OnRemoving(document);
        }

        /// <summary>
        /// Pins cannot be edited: every update request fails with 400 before any base handling
        /// runs.
        /// </summary>
        protected override Response Update(string id)
        {
            throw new BadRequestException("Pins are read-only.", HttpStatusCode.BadRequest);
        }

        protected override IEnumerable<Permalink> Items()
        {
            IEnumerable<Permalink> items = base.Items();

            // An administrator may list any user's pins, or all pins when no ownerId is given.
            // Other users must pass their own id; a non-administrator who asks for another id, or
            // for none, receives 403.
            string userId = Request.Query.ownerId;
            
            if (!string.IsNullOrEmpty(userId))
            {
                if (!CurrentPrincipal.IsAdministrator && CurrentPrincipal.Id != userId)
                    throw new BadRequestException("Only the current user's items may be retrieved.", HttpStatusCode.Forbidden);

                RequireId<User>(userId);
                items = items.Where(f => f.OwnerId == userId);
            }
            else
            {
                if (!CurrentPrincipal.IsAdministrator)
                    throw new BadRequestException("A user id must be specified.", HttpStatusCode.Forbidden);
            }

            // Newest pins come first.
            return items.OrderByDescending(f => f.CreatedUtc);
        }

        /// <summary>
        /// Everyone passes here, and the per-operation checks above carry the access rules.
        /// </summary>
        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
