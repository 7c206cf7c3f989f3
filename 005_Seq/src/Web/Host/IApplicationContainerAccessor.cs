/*
 * Returns the application's Autofac container through TryGet.
 */
using Autofac;

namespace Seq.Web.Host;

interface IApplicationContainerAccessor
{
    IContainer TryGet();
}
