/*
 * Declares access to the application's Autofac container through a single TryGet call.
 */
using Autofac;

namespace Seq.Server.Web.Host;

interface IApplicationContainerAccessor
{
    IContainer TryGet();
}
