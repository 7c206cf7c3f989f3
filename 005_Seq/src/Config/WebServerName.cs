/*
 * Web server choice, Kestrel or HTTP.sys, each with a Description.
 */
using System.ComponentModel;

namespace Seq.Config;

enum WebServerName
{
    [Description("The Kestrel web server.")]
    Kestrel,

    [Description("The Windows HTTP.sys web server.")]
    HttpSys,
}
