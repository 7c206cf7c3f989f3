/*
 * Pairs the address the web host serves at with a name for the instance.
 */
namespace Seq.Web.Host;

record HostingConfiguration(string BaseUri, string InstanceName);
