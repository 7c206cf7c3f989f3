/*
 * Turns a templated Link into a literal one. The declared properties of a parameters object such
 * as new { id = "x" } supply the template values.
 */
using System;
using System.Linq;
using System.Reflection;
using Seq.Api.Model;

namespace Seq.Web;

static class LinkExtensions
{
    public static Link MakeLiteral(this Link link, object parameters)
    {
        if (parameters == null) throw new ArgumentNullException(nameof(parameters));
        var dict = parameters.GetType()
            .GetTypeInfo()
            .DeclaredProperties
            .ToDictionary(p => p.Name, p => p.GetValue(parameters));
        return new Link(link.GetUri(dict));
    }
}
