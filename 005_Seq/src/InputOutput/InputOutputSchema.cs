/*
 * Defines the reserved, @-prefixed property names that mark well-known event fields: timestamp,
 * message and template, level, exception, event type, renderings, trace and span data, and
 * definitions. All gathers every one of them into a set for membership checks.
 */
namespace Seq.InputOutput;

using System.Collections.Generic;

static class InputOutputSchema
{
    public const string Timestamp = "@t";
    public const string Message = "@m";
    public const string MessageTemplate = "@mt";
    public const string Level = "@l";
    public const string Exception = "@x";
    
    public const string EventType = "@i";
    public const string Renderings = "@r";

    public const string TraceId = "@tr";
    public const string SpanId = "@sp";
    public const string ResourceAttributes = "@ra";
    public const string ScopeAttributes = "@sa";
    public const string SpanStart = "@st";
    public const string ParentSpanId = "@ps";
    public const string SpanKind = "@sk";
    public const string SpanLinks = "@sl";

    public const string Definitions = "@d";

    public static readonly HashSet<string> All = new()
    {
        Timestamp, Message, MessageTemplate, Level, Exception,
        EventType, Renderings,
        TraceId, SpanId, ResourceAttributes, ScopeAttributes, SpanStart, ParentSpanId, SpanKind, SpanLinks,
        Definitions
    };
}
