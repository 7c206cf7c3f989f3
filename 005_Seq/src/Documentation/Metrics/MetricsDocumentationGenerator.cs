/*
 * Produces two outputs describing the server's internal metrics: a versioned Markdown reference
 * and one dashboard template file per metric scope. Descriptors come from a fixed list of sources
 * plus two that need a live event store, so Generate opens a throwaway native storage in a unique
 * temporary directory, adds those sources, runs both generators, and deletes the directory in a
 * finally block. Describe merges descriptors from all sources and drops duplicate scope/name pairs
 * before each output groups them by scope. Dashboards map each metric kind to chart measurements,
 * and SaveTemplate strips identity fields from the serialized dashboard before writing it.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Seq.Api.Model;
using Seq.Api.Model.Dashboarding;
using Seq.Api.Model.Shared;
using Seq.Cluster.Diagnostics;
using Seq.Diagnostics;
using Seq.Diagnostics.Host;
using Seq.Diagnostics.Metrics;
using Seq.Engine.Broadcast;
using Seq.Engine.Certificates;
using Seq.Engine.Cluster;
using Seq.Engine.Cluster.Metrics;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Documentation;
using Seq.Engine.Events.Metrics;
using Seq.Engine.Queries;
using Seq.Engine.Storage;
using Seq.Features.Certificates;
using Seq.Features.Encryption;
using Seq.Tasks;
using Seq.Util.Platform;

namespace Seq.Documentation.Metrics;

class MetricsDocumentationGenerator : IDocumentationGenerator
{
    public void Generate(string outputPath)
    {
        List<IMetricsSource> sources =
        [
            new InternalMetricsSource(typeof(ServerMetrics)),
            new InternalMetricsSource(typeof(EngineMetrics)),
            new InternalMetricsSource(typeof(TaskMetrics)),
            new InternalMetricsSource(typeof(ClusterNodeMetrics)),
            new InternalMetricsSource(typeof(ClusterProxyMetrics)),
            new HostMetricsSource(new UptimeTracker(), new SystemMemory(default(decimal?)), null)
        ];

        // The "N" format gives 32 hex digits with no dashes, so concurrent runs get separate
        // directories.
        var tempDir = Path.Combine(Path.GetTempPath(), $"Seq-Docs-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);

        try
        {
            var storagePath = Path.Combine(tempDir, "temp.flare");
            var certificatesPath = Path.Combine(tempDir, "Certificates");

            // Declared with using inside the try block, so the storage is disposed when the block
            // ends, before the finally deletes the directory holding its files.
            using var storage = new NativeStorage(
                storagePath,
                new StorageNodeConfiguration(StorageNodeType.Standalone, Environment.MachineName, null),
                SecretKeyEncryption.GenerateKey(),
                new BroadcastChannel(),
                new FilesystemCertificateStore(new(), certificatesPath),
                default(StorageEngineDiagnosticsConfiguration),
                default(StorageEngineLimitsConfiguration));

            // These two sources read their descriptors from the storage's event store, which is
            // why they are added only after the storage exists.
            sources.Add(new NativeStorageMetricsSource(storage.EventStore));
            sources.Add(new NativeClusterNodeMetrics(storage.EventStore));

            // Both generators receive the same list; a failure in either still reaches the
            // finally, so the temporary directory is removed.
            GenerateUserMarkdown(outputPath, sources);
            GenerateDashboards(outputPath, sources);
        }
        finally
        {
            Directory.Delete(tempDir, recursive: true);
        }
    }

    /// <summary>
    /// DistinctBy keeps the first descriptor seen for each (Scope, Name) pair, so the earlier entry
    /// in the source list wins. The result is lazy, and each caller re-enumerates the sources.
    /// </summary>
    static IEnumerable<MetricDescriptor> Describe(IReadOnlyCollection<IMetricsSource> sources) =>
        sources.SelectMany(s => s.DescribeMetrics()).DistinctBy(d => (d.Scope, d.Name));

    static void GenerateUserMarkdown(string outputPath, IReadOnlyCollection<IMetricsSource> sources)
    {
        // Program.Version in the name lets references for different releases sit side by side in
        // one output folder.
        var filename = Path.Combine(outputPath, $"Seq-Internal-Metrics-{Program.Version}.md");

        using var stream = System.IO.File.Create(filename);
        // UTF8Encoding(false) writes no byte-order mark at the start of the Markdown file.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));

        var doc = new MarkdownWriter(writer);

        // Scopes are ordered by name, and metrics within a scope are ordered by name below, so the
        // page order is stable across runs.
        var byScope = Describe(sources).GroupBy(m => m.Scope).OrderBy(s => s.Key);

        foreach (var scope in byScope)
        {
            doc.Heading(2, () =>
            {
                doc.Code(scope.Key);
                doc.Text("Scope");
            });

            foreach (var metric in scope.OrderBy(m => m.Name))
            {
                doc.Heading(3, () =>
                {
                    doc.Code(metric.Name);
                    if (metric.Unit != null)
                        doc.Text($"({metric.Unit})");
                });

                doc.Paragraph(() =>
                {
                    doc.Text(metric.Description);

                    // Only Max metrics get this extra sentence, since their value is a running
                    // maximum rather than a per-interval reading.
                    if (metric.Kind == MetricKind.Max)
                        doc.Text(" Records the largest value observed since the Seq process started.");

                    // Keys are joined with commas and closed with a period; keys ["a", "b"] render
                    // as " Attributes: `a`, `b`."
                    if (metric.AttributeKeys.Count > 0)
                    {
                        doc.Text(" Attributes: ");
                        for (int i = 0; i < metric.AttributeKeys.Count; i++)
                        {
                            if (i > 0)
                                doc.Text(", ");
                            doc.Code(metric.AttributeKeys[i]);
                        }
                        doc.Text(".");
                    }
                });
            }
        }

        doc.Heading(2, () => doc.Text(".NET Metrics"));

        doc.Paragraph(() => doc.Text(
            "Seq also reports the metrics of these .NET meters, which follow the OpenTelemetry semantic conventions. Only the listed attributes are kept."));

        // Each entry pairs a meter name with the attribute keys kept for it.
        foreach (var (meterName, attributeKeys) in DotnetMeters.All)
        {
            doc.Heading(3, () =>
            {
                doc.Code(meterName);
                doc.Text("Meter");
            });

            doc.Paragraph(() =>
            {
                doc.Text("Attributes: ");
                // With an empty key array the loop below does nothing, so the paragraph reads
                // "Attributes: none."
                if (attributeKeys.Length == 0)
                {
                    doc.Text("none");
                }

                for (int i = 0; i < attributeKeys.Length; i++)
                {
                    if (i > 0)
                        doc.Text(", ");
                    doc.Code(attributeKeys[i]);
                }
                doc.Text(".");
            });
        }
    }

    static void GenerateDashboards(string outputPath, IReadOnlyCollection<IMetricsSource> sources)
    {
        // Unlike the Markdown output, scopes are not sorted here; each becomes its own file, so
        // their order only affects write order.
        var byScope = Describe(sources).GroupBy(m => m.Scope).ToList();

        foreach (var scope in byScope)
        {
            var dashboard = new DashboardEntity { Title = scope.Key + " Metrics" };

            foreach (var metric in scope.OrderBy(m => m.Name))
            {
                ChartQueryPart display;
                // Series are split by node first, then by each attribute; a metric with attribute
                // key "x" groups by ["@Resource.seq.node.name", "x"].
                var groupBy = new List<string> { "@Resource.seq.node.name" };
                groupBy.AddRange(metric.AttributeKeys);

                // Case-insensitive substring checks, so a name like "requests.failures" matches
                // "fail" and gets the warnings-and-errors palette.
                static bool IsErrorMetric(string name) =>
                    name.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("panic", StringComparison.OrdinalIgnoreCase);

                // Markers are drawn only for names ending in ".transitions", bar overlay sums
                // apply only to Sum metrics, and the Where clause keeps only data carrying this
                // metric.
                display = new ChartQueryPart
                {
                    DataSource = DataSource.Data,
                    GroupBy = groupBy,
                    DisplayStyle =
                    {
                        Type = MeasurementDisplayType.Line,
                        LineShowMarkers = metric.Name.EndsWith(".transitions"),
                        SuppressLegend = true,
                        LineFillToZeroY = true,
                        BarOverlaySum = metric.Kind == MetricKind.Sum,
                        Palette = IsErrorMetric(metric.Name) ? MeasurementDisplayPalette.WarningsAndErrors : MeasurementDisplayPalette.Categorical,
                    },
                    Where = metric.Name + " is not null",
                };

                // Each kind maps to its own aggregations. Distribution mean is the summed totals
                // over the summed counts, so intervals with sum 10/count 2 and sum 20/count 4 give
                // 30 / 6 = 5. Gauge and Point show the last value, Histogram shows min, max and
                // mean, and any other kind throws, aborting generation.
                if (metric.Kind == MetricKind.Sum)
                {
                    display.Measurements.Add(
                        new ColumnPart
                        {
                            Label = "sum_of_deltas",
                            Value = $"sum({metric.Name})",
                        });
                }
                else if (metric.Kind == MetricKind.Distribution)
                {
                    display.Measurements.Add(
                        new ColumnPart
                        {
                            Label = "count",
                            Value = $"sum({metric.Name}.count)",
                        });

                    display.Measurements.Add(
                        new ColumnPart
                        {
                            Label = "mean",
                            Value = $"sum({metric.Name}.sum) / sum({metric.Name}.count)",
                        });
                }
                else if (metric.Kind == MetricKind.Max)
                {
                    display.Measurements.Add(
                        new ColumnPart
                        {
                            Label = "max",
                            Value = $"max({metric.Name})",
                        });
                }
                else if (metric.Kind is MetricKind.Gauge or MetricKind.Point)
                {
                    display.Measurements.Add(
                        new ColumnPart
                        {
                            Label = "last",
                            Value = $"last({metric.Name})",
                        });
                }
                else if (metric.Kind == MetricKind.Histogram)
                {
                    display.Measurements.Add(
                        new ColumnPart
                        {
                            Label = "min",
                            Value = $"min({metric.Name})",
                        });

                    display.Measurements.Add(
                        new ColumnPart
                        {
                            Label = "max",
                            Value = $"max({metric.Name})",
                        });

                    display.Measurements.Add(
                        new ColumnPart
                        {
                            Label = "mean",
                            Value = $"mean({metric.Name})",
                        });
                }
                else
                {
                    throw new NotSupportedException($"Metric kind `{metric.Kind}` is not supported.");
                }

                // A metric "x" with unit "ms" gets the title "x (ms)"; without a unit the title is
                // just the name.
                string title = metric.Name;
                if (metric.Unit != null) title += " (" + metric.Unit + ")";

                // Every chart is one row high and three columns wide, and carries exactly one
                // query.
                dashboard.Charts.Add(
                    new()
                    {
                        Title = title,
                        Description = metric.Description,
                        DisplayStyle =
                        {
                            HeightRows = 1,
                            WidthColumns = 3,
                        },
                        Queries = [display],
                    });
            }

            // The file name comes from the dashboard title, so scope "S" is written to
            // "dashboard-S Metrics.template".
            SaveTemplate(dashboard, Path.Combine(outputPath, "dashboard-" + dashboard.Title + ".template"));
        }
    }

    /// <summary>
    /// Serializes with string enum names, invariant culture and ISO dates, then round-trips the
    /// JSON through a JObject so top-level fields can be removed or added before writing.
    /// </summary>
    static void SaveTemplate(Entity entity, string filename)
    {
        var serializer = new JsonSerializer
        {
            Formatting = Formatting.Indented,
            FloatFormatHandling = FloatFormatHandling.String,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            Culture = CultureInfo.InvariantCulture,
            Converters = { new StringEnumConverter() }
        };

        var sw = new StringWriter();
        serializer.Serialize(sw, entity);

        var entityJson = sw.ToString();
        // Reading back with the same serializer keeps its settings; the ! asserts the parsed
        // object is not null.
        var jo = serializer.Deserialize<JObject>(new JsonTextReader(new StringReader(entityJson)))!;
        // Id and Links are removed and an "$entity": "dashboard" marker is added, so the template
        // carries no identity of its own.
        jo.Remove("Id");
        jo.Remove("Links");
        jo["$entity"] = "dashboard";

        var swo = new StringWriter();
        serializer.Serialize(swo, jo);
        var templateJson = swo.ToString();
        // Written as UTF-8 without a byte-order mark, overwriting any existing template of the
        // same name.
        System.IO.File.WriteAllText(filename, templateJson, new UTF8Encoding(false));
    }
}
