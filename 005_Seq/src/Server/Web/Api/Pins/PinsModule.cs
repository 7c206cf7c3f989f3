/*
 * Exposes pins as a resource through the generic entity module, adding owner and type filters to
 * listings, optional embedding of the pinned event and the assigning user, and a block on updates.
 * ToEntity reads its flags from the current request's query each time it runs, so every item in a
 * listing gets the same embedding choices. Creation validates the owner, event and optional
 * assigner ids and the pin type before building the document. IsAuthorized returns true, so no
 * role is needed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Seq.Api.Model;
using Seq.Api.Model.Pins;
using Seq.Api.Model.Users;
using Seq.Server.Data.Documents.Pins;
using Seq.Server.Extensibility.Payload;

namespace Seq.Server.Web.Api.Pins
{
    class PinsModule : EntityResourceModule<PinEntity, Pin> 
    {
		/// <summary>
		/// These modules are only resolved when a request asks for an event or user to be embedded.
		/// </summary>
		readonly Lazy<Events.EventsModule> _events;
		readonly Lazy<Users.UsersModule> _users;

		public PinsModule(Lazy<Events.EventsModule> events, Lazy<Users.UsersModule> users)
        {
			_events = events;
			_users = users;
        }

        /// <summary>
        /// The base Items and Item links are removed and added again under the same names so their
        /// templates list the query parameters this module reads.
        /// </summary>
        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            group.Links.Remove("Items");
            group.Links.Add("Items", Qualify("/{?ownerId,type,includeEvent,renderEvent,includeUser}"));
            group.Links.Remove("Item");
            group.Links.Add("Item", Qualify("/{id}{?includeEvent,renderEvent,includeUser}"));
            return group;
        }

        protected override PinEntity ToEntity(Pin document)
        {
            var entity = base.ToEntity(document);

            var includeEvent = DefaultedBoolQuery("includeEvent");
            var includeUser = DefaultedBoolQuery("includeUser");
            // renderEvent only has an effect when includeEvent is also set, since it is only
            // passed to the event lookup.
            var renderEvent = DefaultedBoolQuery("renderEvent");

            entity.OwnerId = document.OwnerId;
	        entity.EventId = document.EventId;
            entity.PinType = document.PinType.ToString();
			entity.CreatedUtc = document.CreatedUtc;
			entity.AssignedByUserId = document.AssignedByUserId;
	        entity.Notes = document.Notes;

            // The Owner link is always added; AssignedBy is added only when the pin records an
            // assigning user.
            entity.Links.Add("Owner", QualifyFor<UserEntity>("/" + document.OwnerId));
            if (document.AssignedByUserId != null)
                entity.Links.Add("AssignedBy", QualifyFor<UserEntity>("/" + document.AssignedByUserId));

            if (includeEvent)
	            entity.Event = _events.Value.TryGetEntity(document.EventId, renderEvent);

            // Embedding needs both the includeUser flag and a non-null assigner; the current
            // principal is handed to the user lookup.
            if (includeUser && document.AssignedByUserId != null)
	            entity.AssignedByUser = _users.Value.TryGetEntity(document.AssignedByUserId, CurrentPrincipal);

            return entity;
        }

        /// <summary>
        /// RequireEnum turns the pin type text into a PinType, and an assigner id is only checked
        /// when one is given.
        /// </summary>
        protected override Pin ToNewDocument(PinEntity entity)
        {
            RequireId("user", entity.OwnerId);
            RequireId("event", entity.EventId);
            var pinType = RequireEnum<PinType>(entity.PinType);

            if (entity.AssignedByUserId != null)
                RequireId("user", entity.AssignedByUserId);

            var pin = new Pin(pinType, entity.OwnerId, entity.EventId)
            {
                AssignedByUserId = entity.AssignedByUserId,
                Notes = entity.Notes
            };

            // The new pin is then passed with the entity to ToExistingDocument before it is
            // returned.
            ToExistingDocument(entity, pin);
            return pin;
        }

        /// <summary>
        /// Every update attempt throws, so a stored pin cannot be changed through this module.
        /// </summary>
        protected override Response Update(string id)
        {
            throw new BadRequestException("Pins are read-only.");
        }

        /// <summary>
        /// Filters stack lazily on the base sequence; a missing or empty ownerId or type skips that
        /// filter, and a given ownerId must pass RequireId first. Example: ?type= with an empty
        /// value returns all pins, newest CreatedUtc first.
        /// </summary>
        protected override IEnumerable<Pin> Items()
        {
            var items = base.Items();

            string userId = Request.Query.ownerId;
            if (!String.IsNullOrEmpty(userId))
            {
                RequireId("user", userId);
                items = items.Where(f => f.OwnerId == userId);
            }

            string type = Request.Query.type;
            if (!String.IsNullOrEmpty(type))
            {
                var pinType = RequireEnum<PinType>(type);
                items = items.Where(f => f.PinType == pinType);
            }

            return items.OrderByDescending(f => f.CreatedUtc);
        }

	    /// <summary>
	    /// Returning true lets every principal reach every route of this module.
	    /// </summary>
	    protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
