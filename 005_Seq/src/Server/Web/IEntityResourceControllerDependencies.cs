/*
 * Declares write-only properties for supplying an Autofac component context and audit log.
 */
using Autofac;
using Seq.Server.Features.Audit;

namespace Seq.Server.Web;

interface IEntityResourceControllerDependencies
{
    IComponentContext ComponentContext { set; }

    IAuditLog AuditLog { set; }
}
