/*
 * Lets the container supply Uow<X> for any registered X. For each registration of X, it builds a
 * registration for Uow<X> whose activation opens a child lifetime scope tagged with ScopeTag,
 * resolves X inside it, and wraps both in a Uow. The container does not own the wrapper, so
 * disposing the Uow is what ends that scope and the objects resolved in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Builder;
using Autofac.Core;

namespace Seq.Util.Autofac;

class UowRegistrationSource : IRegistrationSource
{
    const string ScopeTag = "Unit of Work";

    public IEnumerable<IComponentRegistration> RegistrationsFor(Service service,
        Func<Service, IEnumerable<ServiceRegistration>> registrationAccessor)
    {
        if (service == null)
            throw new ArgumentNullException(nameof(service));
        if (registrationAccessor == null)
            throw new ArgumentNullException(nameof(registrationAccessor));

        // Only closed Uow<...> service types are handled; any other service gets no registrations
        // from this source.
        if (service is not IServiceWithType { ServiceType.IsGenericType: true } ts ||
            !IsGenericTypeDefinedBy(ts.ServiceType, typeof(Uow<>)))
        {
            return Enumerable.Empty<IComponentRegistration>();
        }

        // For Uow<Foo> this is Foo, and the lookup below finds Foo's registrations to adapt one by
        // one.
        var serviceType = ts.ServiceType.GetGenericArguments()[0];
        var ownedInstanceService = ts.ChangeType(serviceType);

        return registrationAccessor(ownedInstanceService)
            .Select(r => RegistrationBuilder
                .ForDelegate(ts.ServiceType, (c, p) =>
                {
                    var scope = c.Resolve<ILifetimeScope>().BeginLifetimeScope(ScopeTag);

                    try
                    {
                        var ldc = scope.ResolveComponent(new ResolveRequest(ownedInstanceService, r, p));
                        return Activator.CreateInstance(ts.ServiceType, ldc, scope)!;
                    }
                    catch
                    {
                        // If resolution fails, no Uow exists to own the new scope, so it is
                        // disposed here before rethrowing.
                        scope.Dispose();
                        throw;
                    }
                })
                .ExternallyOwned()
                .As(service)
                .Targeting(r.Registration)
                .CreateRegistration());
    }

    public bool IsAdapterForIndividualComponents => true;

    public override string ToString() => "Uow<T> support";

    static bool IsGenericTypeDefinedBy(Type type, Type openGeneric)
    {
        if (type == null)
            throw new ArgumentNullException(nameof(type));
        if (openGeneric == null)
            throw new ArgumentNullException(nameof(openGeneric));

        return !type.ContainsGenericParameters && type.IsGenericType && type.GetGenericTypeDefinition() == openGeneric;
    }
}
