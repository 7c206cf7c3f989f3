/*
 * Obsolete V1 API entity for a saved view: a title and a list of filter requirements.
 */
using System.Collections.Generic;
using Seq.Api.Model;
using Seq.Server.Web.Api.V1.Shared.Entities;
using System;

namespace Seq.Server.Web.Api.V1.Views.Entities
{
    [Obsolete("Use Signals")]
    public class ViewEntity : Entity
    {
        /// <summary>
        /// A new entity starts titled New View with an empty, non-null requirements list.
        /// </summary>
        public ViewEntity()
        {
            Title = "New View";
            Requirements = new List<EventFilterPart>();
        }

        public string Title { get; set; }
        public List<EventFilterPart> Requirements { get; set; } 
    }
}
