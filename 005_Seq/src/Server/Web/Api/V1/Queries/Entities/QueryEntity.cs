/*
 * Obsolete V1 API entity for a saved query: a title, its filter requirements, its properties of
 * interest and its tagged properties.
 */
using System.Collections.Generic;
using Seq.Api.Model;
using Seq.Server.Web.Api.V1.Shared.Entities;
using System;

namespace Seq.Server.Web.Api.V1.Queries.Entities
{
    [Obsolete("Use Signals")]
    public class QueryEntity : Entity
    {
        /// <summary>
        /// A new entity starts with the title New Query and empty lists rather than null ones; the
        /// setters can still replace them with null.
        /// </summary>
        public QueryEntity()
        {
            Title = "New Query";
            Requirements = new List<EventFilterPart>();
            PropertiesOfInterest = new List<PropertyOfInterestPart>();
            TaggedProperties = new List<TaggedPropertyPart>();
        }

        public string Title { get; set; }
        public List<EventFilterPart> Requirements { get; set; }
        public List<PropertyOfInterestPart> PropertiesOfInterest { get; set; }
        public List<TaggedPropertyPart> TaggedProperties { get; set; }
    }
}
