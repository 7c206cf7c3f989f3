/*
 * Holds an optional base address used for service discovery; it is not validated here.
 */
using System.ComponentModel;

namespace Seq.Config;

class SeqServicesConfig
{
    [Description("The base URL Seq uses for service discovery, if enabled. The default is `https://galvavo.co`.")]
    public string? ServicesBaseUri { get; set; }
}
