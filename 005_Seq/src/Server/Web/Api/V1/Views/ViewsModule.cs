/*
 * Serves the obsolete V1 views collection as read-only: create, update and remove all answer 405
 * Method Not Allowed, and every caller is authorized. ToEntity adds the view's title to the base
 * mapping, along with its requirements, each converted by MappingExtensions.ToEntity.
 */
using Nancy;
using Seq.Server.Data.Documents.V1.Views;
using Seq.Server.Web.Api.V1.Shared;
using View = Seq.Server.Data.Documents.V1.Views.View;
using Seq.Server.Web.Api.V1.Views.Entities;
using System;
using System.Linq;

namespace Seq.Server.Web.Api.V1.Views
{
    [Obsolete("Use Signals")]
    public class ViewsModule : EntityResourceModule<ViewEntity, View>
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

        protected override ViewEntity ToEntity(View document)
        {
            var result = base.ToEntity(document);
            result.Title = document.Title;
            // A null Requirements list on the document throws here.
            result.Requirements = document.Requirements.Select(f => f.ToEntity()).ToList();
            return result;
        }

        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
