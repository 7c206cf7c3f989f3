using System.Linq;
using System.Reflection;
using Seq.Api.Model;

namespace Seq.Server.Web;

static class LinkExtensions
{
	/// <summary>
	/// Produces a link that is never the source of a parameterized link, thus not requiring expansion.
	/// Useful for partial hardcoding or normalization of complex/ambiguous link configurations.
	/// </summary>
	public static Link MakeLiteral(this Link link, object parameters)
	{
		if (parameters == null) throw new ArgumentNullException(nameof(parameters));

		// Only properties declared on the object's own type are used, e.g. new { id = "x" } gives
		// { "id": "x" }.
		var dictionary = parameters.GetType().GetTypeInfo().DeclaredProperties
			.ToDictionary(p => p.Name, p => p.GetValue(parameters));

		// Force the link to a literal
		return new Link(link.GetUri(dictionary));
	}
}
