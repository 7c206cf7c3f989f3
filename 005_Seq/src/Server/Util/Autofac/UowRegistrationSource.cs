/*
 * Adds container support for resolving Uow<T> for any T that already has a registration. For each
 * registration of T, it creates an adapter registration. That adapter opens a child lifetime scope
 * tagged "Unit of Work", resolves T inside it and builds the Uow<T> from the instance and the
 * scope. If resolution fails, the scope is disposed. The adapter is registered as externally
 * owned, so the container does not dispose the Uow<T> it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Builder;
using Autofac.Core;

namespace Seq.Server.Util.Autofac
{
    class UowRegistrationSource : IRegistrationSource
    {
        const string ScopeTag = "Unit of Work";

        public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<ServiceRegistration>> registrationAccessor)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            if (registrationAccessor == null)
                throw new ArgumentNullException(nameof(registrationAccessor));

            // Any service that is not a closed Uow<> type gets no registrations from this source.
            if (!(service is IServiceWithType ts) ||
                !IsGenericTypeDefinedBy(ts.ServiceType, typeof(Uow<>)))
            {
                return Enumerable.Empty<IComponentRegistration>();
            }

            var arg = ts.ServiceType.GetGenericArguments()[0];

            // For Uow<Foo>, arg is Foo and the looked-up service is the same service kind with its
            // type changed to Foo.
            var ownedInstanceService = ts.ChangeType(arg);

            return registrationAccessor(ownedInstanceService).Select(r =>
            {
                var registrationBuilder = RegistrationBuilder
                    .ForDelegate(ts.ServiceType, (c, p) =>
                    {
                        var scope = c.Resolve<ILifetimeScope>().BeginLifetimeScope(ScopeTag);

                        try
                        {
                            var inst = scope.ResolveComponent(new ResolveRequest(ownedInstanceService, r, p));
                            // Uow<T> is constructed through reflection with the resolved instance
                            // and the scope, in that order, so it needs a public constructor
                            // taking those two arguments.
                            return Activator.CreateInstance(ts.ServiceType, inst, scope);
                        }
                        catch
                        {
                            // The scope is disposed only when resolution or construction fails; on
                            // success it is handed to the Uow<T>.
                            scope.Dispose();
                            throw;
                        }

                    })
                    .ExternallyOwned()
                    .Targeting(r.Registration)
                    .As(service);

                return RegistrationBuilder.CreateRegistration(registrationBuilder);
            });
        }

        static bool IsGenericTypeDefinedBy(Type type, Type openGeneric)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (openGeneric == null)
                throw new ArgumentNullException(nameof(openGeneric));

            // For example, Uow<Foo> matches, but the open Uow<> and any type with unbound type
            // parameters do not.
            return !type.ContainsGenericParameters &&
                   type.IsGenericType &&
                   type.GetGenericTypeDefinition() == openGeneric;
        }

        public bool IsAdapterForIndividualComponents => true;

        public override string ToString() => "Uow<T> support";
    }
}
