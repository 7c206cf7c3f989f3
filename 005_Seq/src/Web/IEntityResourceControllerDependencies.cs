/*
 * Lets a controller receive its Autofac component context and audit log through write-only setter
 * injection.
 */
using Autofac;
using Seq.Features.Audit;

namespace Seq.Web;

interface IEntityResourceControllerDependencies
{
    IComponentContext ComponentContext { set; }
    IAuditLog AuditLog { set; }
}
