/*
 * Writes a Markdown reference of the HTTP API to a versioned file in the given folder. The
 * endpoints come from ApiInspector.ScanApiEndpoints. They are grouped by their first two path
 * segments, and each group gets a heading and a table with one row per endpoint. The file is
 * overwritten on every run and stamped with the current UTC time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Seq.Server.Documentation.Api
{
    internal class ApiDocumentationGenerator : IDocumentationGenerator
    {
        public void Generate(string outputPath)
        {
            if (outputPath == null) throw new ArgumentNullException(nameof(outputPath));

            // Example: a version of "1.2.3" gives "Seq-API-1.2.3.md" inside outputPath.
            var outputFile = Path.Combine(outputPath, "Seq-API-" + Program.Version + ".md");
            // The false argument writes UTF-8 without a byte-order mark.
            using (var stream = File.Create(outputFile))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Heading(1, "Seq HTTP API");
                writer.Paragraph(w =>
                {
                    w.Bold("Seq version:");
                    w.Text(Program.Version);
                });
                writer.Paragraph(w =>
                {
                    w.Bold("Generated:");
                    // "o" is the round-trip ISO 8601 format.
                    w.Text(DateTime.UtcNow.ToString("o"));
                });

                writer.Heading(2, "Endpoints");
                // Example: "api/events/{id}" groups under "api/events", and "health/" splits into
                // "health" and an empty part, so it groups as "health/".
                foreach (var group in ApiInspector.ScanApiEndpoints().GroupBy(e => string.Join("/", e.Path.Split('/').Take(2))).OrderBy(e => e.Key))
                {
                    writer.Heading(3, w => w.Code(group.Key));

                    writer.BeginTable("Path", "HTTP method", "Permission demand", "Additional requirements", "Notes");
                    // Within a group, rows are sorted by path, then by HTTP method.
                    foreach (var endpoint in group.OrderBy(e => e.Path).ThenBy(e => e.HttpMethod))
                    {
                        // An endpoint without DemandVerify gets an empty cell. The notes cell is
                        // empty unless the action is marked obsolete.
                        writer.TableRow(
                            w => w.Code(endpoint.Path),
                            w => w.Code(endpoint.HttpMethod),
                            w => w.Code(endpoint.DemandPermission.ToString()),
                            w => w.Text(endpoint.DemandVerify ?? ""),
                            w =>
                            {
                                if (endpoint.IsObsolete)
                                    w.Bold("Obsolete");
                            });
                    }
                    writer.EndTable();
                }
            }
        }
    }
}
