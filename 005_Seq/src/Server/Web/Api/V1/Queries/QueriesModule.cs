/*
 * Serves the obsolete V1 queries collection as read-only by overriding create, update and remove
 * to answer 405 Method Not Allowed. ToEntity turns a stored Query document into a QueryEntity, and
 * MapToNewDocument turns an entity back into a new document. In the API an event type is written
 * as a $ followed by hex digits, while the document stores it as an unsigned integer.
 */
using Nancy;
using Seq.Server.Data.Documents.V1.Queries;
using Seq.Server.Web.Api.V1.Queries.Entities;
using System.Globalization;
using System.Linq;
using System;
using Seq.Server.Web.Api.V1.Shared;

namespace Seq.Server.Web.Api.V1.Queries
{
    [Obsolete("Use Signals")]
    public class QueriesModule : EntityResourceModule<QueryEntity, Query>
    {
        protected override Response Create()
        {
            return HttpStatusCode.MethodNotAllowed;
        }

        protected override Response Update(string id)
        {
            return HttpStatusCode.MethodNotAllowed;
        }

        protected override Response Remove(string id)
        {
            return HttpStatusCode.MethodNotAllowed;
        }

        protected override QueryEntity ToEntity(Query document)
        {
            // The base mapping runs first, and the query-specific fields are then copied onto its
            // result.
            var result = base.ToEntity(document);
            result.Title = document.Title;
            result.Requirements = document.Requirements.Select(f => f.ToEntity()).ToList();
            // The hash is written as $ plus eight uppercase, zero-padded hex digits; for example,
            // 0x1A2B becomes $00001A2B, which ParseEventType reads back to the same value.
            result.PropertiesOfInterest = document.PropertiesOfInterest.Select(p => new PropertyOfInterestPart{ PropertyName = p.PropertyName, EventType = "$" + p.EventTypeHash.ToString("X8")}).ToList();
            result.TaggedProperties = document.TaggedProperties.Select(p => new TaggedPropertyPart {PropertyName = p.PropertyName}).ToList();
            return result;
        }

        /// <summary>
        /// Every caller is authorized for this module.
        /// </summary>
        protected override bool IsAuthorized()
        {
            return true;
        }

        /// <summary>
        /// Requirements is mapped without a null check, so a null list throws. A null
        /// PropertiesOfInterest or TaggedProperties list becomes an empty list instead.
        /// </summary>
        public static Query MapToNewDocument(QueryEntity entity)
        {
            var result = new Query(entity.Title)
                             {
                                 Title = entity.Title, 
                                 Requirements = entity.Requirements.Select(f => f.ToDocument()).ToList()
                             };

            if (entity.PropertiesOfInterest != null)
            {
                result.PropertiesOfInterest =
                    entity.PropertiesOfInterest.Select(p => new PropertyOfInterest(p.PropertyName, ParseEventType(p.EventType))).ToList();
            }
            else
            {
                result.PropertiesOfInterest = new System.Collections.Generic.List<PropertyOfInterest>();
            }

            if (entity.TaggedProperties != null)
            {
                result.TaggedProperties = entity.TaggedProperties.Select(p => new TaggedProperty(p.PropertyName)).ToList();
            }
            else
            {
                result.TaggedProperties = new System.Collections.Generic.List<TaggedProperty>();
            }
            
            return result;
        }

        static uint ParseEventType(string eventType)
        {
            // Strips every $ and parses the rest as hex, so $00001A2B gives 6699. A null string,
            // non-hex characters or a value above uint.MaxValue throws.
            return uint.Parse(eventType.Replace("$", ""), NumberStyles.HexNumber);
        }
    }
}
