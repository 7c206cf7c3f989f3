/*
 * Checks that the diagnostic report collector writes one numbered section per registered reporter,
 * keeps going when a reporter throws, and includes status messages recorded earlier.
 * BuildContainer registers the same reporters as the server module, optionally plus one that
 * always throws. Collect resolves the collector and captures its output in a StringWriter. The
 * last test instead feeds a text CPU listing through the Linux processor-stat parser.
 */
using Autofac;
using Seq.Diagnostics.Host;
using Seq.Diagnostics.Reporters;
using Seq.Diagnostics.Reporters.NativeStorage;
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Status;

namespace Seq.Tests.Diagnostics;

public class DiagnosticReportTests
{
    class FailingReporter : IDiagnosticReporter
    {
        public void Report(DiagnosticReport report) => throw new InvalidOperationException("Reporter broke");

        /// <summary>
        /// With Order 1 this reporter's error lands in section 2, which pushes the later sections
        /// down by one: Last Native Storage Panic moves from 3 to 4.
        /// </summary>
        public int Order => 1;
    }

    static IContainer BuildContainer(bool withFailingReporter)
    {
        // Registered as the server module registers them.
        var builder = new ContainerBuilder();
        // As a singleton, the detector that CheckNow runs on is the same instance that the status
        // message reporter later reads.
        builder.RegisterType<UnsupportedEnvironmentDetector>().AsSelf().As<ISystemStatusMessageProvider>().SingleInstance();
        builder.RegisterType<EnvironmentInformationReporter>().As<IDiagnosticReporter>();
        builder.RegisterType<LastNativeStoragePanicReporter>().As<IDiagnosticReporter>();
        builder.RegisterType<SystemStatusMessageReporter>().As<IDiagnosticReporter>();
        builder.RegisterType<GCSettingsReporter>().As<IDiagnosticReporter>();
        builder.RegisterType<ProcessorReporter>().As<IDiagnosticReporter>();
        builder.RegisterType<DiagnosticReportCollector>();
        if (withFailingReporter)
            builder.RegisterType<FailingReporter>().As<IDiagnosticReporter>();
        return builder.Build();
    }

    static string Collect(IContainer container)
    {
        var output = new StringWriter();
        container.Resolve<DiagnosticReportCollector>().CollectDiagnosticReport(output);
        return output.ToString();
    }

    [Fact]
    public void TheReportHoldsEachReporterSectionInOrderWithTheStatusMessages()
    {
        using var container = BuildContainer(withFailingReporter: false);

        // The two variables are set only around CheckNow so the detector records its
        // unsupported-environment message. They are cleared in finally so the process environment
        // does not carry them into other tests.
        Environment.SetEnvironmentVariable("CONTAINER_APP_NAME", "seq");
        Environment.SetEnvironmentVariable("CONTAINER_APP_ENV_DNS_SUFFIX", "example");
        try
        {
            container.Resolve<UnsupportedEnvironmentDetector>().CheckNow();
        }
        finally
        {
            Environment.SetEnvironmentVariable("CONTAINER_APP_NAME", null);
            Environment.SetEnvironmentVariable("CONTAINER_APP_ENV_DNS_SUFFIX", null);
        }

        var report = Collect(container);

        Assert.Contains(" 1. System", report);
        Assert.Contains(" 2. Processor #1", report);
        Assert.Contains(" 3. Last Native Storage Panic", report);
        Assert.Contains("Azure Container Apps does not support features required for Seq to operate correctly", report);
        Assert.Contains(" 4. Server Status Messages", report);
        Assert.Contains(" 5. Garbage Collector", report);
        // The report must end with the rule line and a newline, after the last section.
        Assert.EndsWith("====================" + Environment.NewLine, report);
    }

    [Fact]
    public void AFailingReporterIsRecordedAndTheOthersStillRun()
    {
        using var container = BuildContainer(withFailingReporter: true);

        var report = Collect(container);

        Assert.Contains(" 2. Error", report);
        Assert.Contains("Reporter broke", report);
        Assert.Contains(" 4. Last Native Storage Panic", report);
        Assert.Contains("Server Status Messages", report);
    }

    [Fact]
    public void TheLinuxProcessorStatsAreReadFromTheLscpuListing()
    {
        // In the raw string literal the indentation up to the closing quotes is removed, so each
        // line starts at its key.
        var listing = """
            Architecture:                            x86_64
            CPU(s):                                  8
            Model name:                              AMD EPYC
            Core(s) per socket:                      8
            Flags:                                   fpu sse4_2 avx f16c avx2 smep
            """;

        var stats = Seq.Diagnostics.Reporters.Linux.ProcessorStats.FromDictionary(
            Seq.Diagnostics.Reporters.Linux.ProcessorStatParser.Parse(new StringReader(listing)));

        Assert.Equal("AMD EPYC", stats.Description);
        Assert.Equal("8", stats.Cores);
        Assert.Equal("8", stats.LogicalProcessors);
        // Both come out as "Yes" because the Flags line contains avx2 and sse4_2.
        Assert.Equal("Yes", stats.SupportsAVX2);
        Assert.Equal("Yes", stats.SupportsSSE42);
    }
}
