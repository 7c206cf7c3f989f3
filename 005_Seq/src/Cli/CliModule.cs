/*
 * Autofac module that sets up the CLI's container. It registers the command-line host, the system
 * clock as IClock, and six documentation generators that all share the IDocumentationGenerator
 * service, so resolving a collection of that service yields all six.
 */
using System.Reflection;
using Autofac;
using Seq.Cli.Platform;
using Seq.Documentation;
using Seq.Documentation.Api;
using Seq.Documentation.Auditing;
using Seq.Documentation.Cli;
using Seq.Documentation.Config;
using Seq.Documentation.Metrics;
using Seq.Documentation.QueryLanguage;
using Seq.Engine.Time;

namespace Seq.Cli
{
    class CliModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CommandLineHost>();
            // Every type in this assembly is registered as a Command and tagged with metadata from
            // its CommandAttribute, so commands can be picked by that metadata.
            builder.RegisterAssemblyTypes(ThisAssembly).As<Command>().WithMetadataFrom<CommandAttribute>();
            builder.Register(_ => SystemClock.Instance).As<IClock>();
            builder.RegisterType<CliDocumentationGenerator>().As<IDocumentationGenerator>();
            builder.RegisterType<ApiDocumentationGenerator>().As<IDocumentationGenerator>();
            builder.RegisterType<ConfigurationDocumentationGenerator>().As<IDocumentationGenerator>();
            builder.RegisterType<AuditEventsDocumentationGenerator>().As<IDocumentationGenerator>();
            builder.RegisterType<QueryLanguageDocumentationGenerator>().As<IDocumentationGenerator>();
            builder.RegisterType<MetricsDocumentationGenerator>().As<IDocumentationGenerator>();
        }
    }
}
