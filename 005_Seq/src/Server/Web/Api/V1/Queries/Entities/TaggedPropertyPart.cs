/*
 * Obsolete V1 API part holding only a tagged property's name.
 */
using System;

namespace Seq.Server.Web.Api.V1.Queries.Entities
{
    [Obsolete("Use Signals")]
    public  class TaggedPropertyPart
    {
        public string PropertyName { get; set; }
    }
}
