/*
 * Lets any Serilog logger start a SeqActivity. The overload without a level uses Information as
 * the default completion level, and both pass the template and values unchanged to
 * SeqActivity.Begin.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Util.Serilog;

static class LoggerSeqActivityExtensions
{
    /// <summary>
    /// The attribute lets Serilog-aware analyzers match propertyValues against the placeholders in
    /// messageTemplate.
    /// </summary>
    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static SeqActivity BeginActivity(
        this ILogger logger,
        string messageTemplate,
        params object[] propertyValues)
    {
        return logger.BeginActivity(LogEventLevel.Information, messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static SeqActivity BeginActivity(
        this ILogger logger,
        LogEventLevel defaultLevel,
        string messageTemplate,
        params object[] propertyValues)
    {
        return SeqActivity.Begin(logger, defaultLevel, messageTemplate,
            propertyValues);
    }
}
