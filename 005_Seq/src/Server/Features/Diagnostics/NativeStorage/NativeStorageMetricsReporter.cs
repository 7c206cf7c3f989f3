/*
 * Adds native storage metrics to diagnostic reports. A metrics handle is opened when the reporter
 * is created and released in Dispose. Each Report refreshes the values, then writes every public
 * field of MetricsValues into one data section.
 */
using System.Linq;
using System.Reflection;
using Flare.Diagnostics.Reporting;
using Flare.Native;

namespace Seq.Server.Features.Diagnostics.NativeStorage
{
	public class NativeStorageMetricsReporter: IDiagnosticReporter
	{
		readonly Metrics _metrics = Metrics.Open();
		public int Order { get; } = 28;

		public void Report(DiagnosticReport report)
		{
			_metrics.Update();
			var values = _metrics.GetValues();

			using (var section = report.BeginDataSection("Native Storage Metrics"))
			{
				// Reflection does not guarantee field order, so sorting by name keeps the report
				// layout stable.
				foreach (var field in typeof(MetricsValues).GetFields().OrderBy(f => f.Name))
				{
					section.WriteData(field.Name, field.GetValue(values));
				}
			}
		}

		public void Dispose()
		{
			_metrics.Dispose();
		}
	}
}
