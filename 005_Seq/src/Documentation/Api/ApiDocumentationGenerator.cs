/*
 * Renders the HTTP API reference as Markdown. Endpoints found by reflection are grouped by their
 * first two path segments, and each group gets a heading and a table sorted by path, then by HTTP
 * method.
 */
using System.Linq;
using Seq.Data.Security;
using Seq.Engine.Documentation;
using Seq.Web.Api;
using Seq.Web.Security;
using Microsoft.AspNetCore.Mvc;

namespace Seq.Documentation.Api
{
	class ApiDocumentationGenerator : SingleFileDocumentationGenerator
    {
        public ApiDocumentationGenerator() : base("Seq-API")
        {
        }

        public override void Generate(MarkdownWriter doc)
        {
            doc.Heading(2, "HTTP API Endpoints");

			// Group key example: "api/events/{id}" splits into api, events and {id}, and the key
			// keeps "api/events". A one-segment path such as "health" is its own key.
			foreach (var group in ApiInspector.ScanApiEndpoints().GroupBy(e => string.Join("/", e.Path.Split('/').Take(2))).OrderBy(e => e.Key))
			{
				doc.Heading(3, () => doc.Code(group.Key));

				doc.BeginTable("Path", "HTTP method", "Permission demand", "Additional requirements", "Notes");

				foreach (var endpoint in group.OrderBy(e => e.Path).ThenBy(e => e.HttpMethod))
				{
					doc.TableRow(
                        () => doc.Code(endpoint.Path),
						() => doc.Code(endpoint.HttpMethod),
						() => doc.Code(endpoint.DemandPermission.ToString()),
						() => doc.Text(endpoint.DemandVerify ?? ""),
                        () => { if (endpoint.IsObsolete) doc.Bold("Obsolete"); }
                    );
				}

				doc.EndTable();
			}
        }
    }
}
