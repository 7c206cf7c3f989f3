/*
 * Copies event filters field for field, in both directions, between the stored V1 EventFilter
 * document and the EventFilterPart API shape. Each call returns a new object, and both directions
 * carry the same four fields, so a round trip keeps all of them.
 */
using System;
using Document = Seq.Server.Data.Documents.V1.Shared.EventFilter;
using Seq.Server.Web.Api.V1.Shared.Entities;

namespace Seq.Server.Web.Api.V1.Shared
{
    [Obsolete("Use Signals")]
    public static class MappingExtensions
    {
        /// <summary>
        /// A null filter throws, because its members are read directly.
        /// </summary>
        public static EventFilterPart ToEntity(this Document filter)
        {
            return new EventFilterPart
            {
                Description = filter.Description,
                Filter = filter.Filter,
                DisplayAsExclusion = filter.DisplayAsExclusion,
                IsFriendlyDescription = filter.IsFriendlyDescription,
            };
        }

        public static Document ToDocument(this EventFilterPart part)
        {
            return new Document
            {
                Description = part.Description,
                Filter = part.Filter,
                DisplayAsExclusion = part.DisplayAsExclusion,
                IsFriendlyDescription = part.IsFriendlyDescription
            };
        }
    }
}
