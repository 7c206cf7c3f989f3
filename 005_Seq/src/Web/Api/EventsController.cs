using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Flare;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Seq.Api.Model;
using Seq.Api.Model.Events;
using Seq.Api.Model.Shared;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Diagnostics.Metrics;
using Seq.Engine;
using Seq.Engine.Broadcast;
using Seq.Engine.Events;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Semantics;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.Features.Filtering;
using Seq.Features.Inputs;
using Seq.Features.Licensing;
using Seq.Features.Security;
using Seq.InputOutput.Emission;
using Seq.InputOutput.Ingestion;
using Seq.Util;
using Seq.Web.Sockets;
using Seq.Web.Security;
using Serilog.Events;
using Serilog.Parsing;

namespace Seq.Web.Api;

/// <summary>
/// Reads stored events: a filtered page of the stream, or a single event by id, as entities or
/// as CLEF. Permalinks use the CLEF form to keep a snapshot of an event.
/// </summary>
[Route("api/events")]
[EnableRateLimiting("Query")]
sealed class EventsController : SignalContentController
{
    /// <summary>
    /// Page size used when `count` is absent or only whitespace.
    /// </summary>
    const int DefaultCount = 30;
    /// <summary>
    /// Capacity passed to each socket's broadcast subscription.
    /// </summary>
    const int StreamCapacity = 10_000;

    readonly Lazy<IDataStore> _dataStore;
    readonly Lazy<LicenseStatusTracker> _licenseStatus;
    readonly Lazy<BroadcastChannel> _broadcast;

    public EventsController(Lazy<IDataStore> dataStore, Lazy<LicenseStatusTracker> licenseStatus, Lazy<BroadcastChannel> broadcast)
        : base("events")
    {
        _dataStore = dataStore;
        _licenseStatus = licenseStatus;
        _broadcast = broadcast;
    }

    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();

        // The base links are dropped before the ones below take their names. Events get no
        // Template link.
        group.Links.Remove("Item");
        group.Links.Remove("Items");
        group.Links.Remove("Template");
        group.Links.Add("Item", Qualify("/{id}{?render,clef}"));
        group.Links.Add("Items", Qualify("{?signal,filter,count,startAtId,afterId,fromDateUtc,toDateUtc,shortCircuitAfter,render,clef}"));
        group.Links.Add("DeleteInSignal", Qualify("/signal{?signal,filter,fromDateUtc,toDateUtc}"));
        group.Links.Add("Raw", Qualify("/raw{?clef}"));
        group.Links.Add("Stream", new Link(GetApplicationBaseUrl().ToString().Replace("http", "ws") + ControllerPath + "/stream{?filter,signal}"));

        return group;
    }

    [HttpGet, Route(""), Demand(Permission.Read)]
    public IActionResult GetMany()
    {
        CheckLicense();

        var filter = GetCombinedFilter(null!);

        var count = DefaultCount;
        var countArg = (string?)Request.Query["count"];
        // A missing or whitespace `count` keeps the default. Any other value must parse as an
        // integer or the request is rejected.
        if (!string.IsNullOrWhiteSpace(countArg) && !int.TryParse(countArg, out count))
            return BadRequest("The `count` parameter must be an integer.");

        var startAtId = ReadOptionalEventKey("startAtId");
        var afterId = ReadOptionalEventKey("afterId");

        ulong? shortCircuitAfter = null;
        var shortCircuitArg = (string?)Request.Query["shortCircuitAfter"];
        if (!string.IsNullOrWhiteSpace(shortCircuitArg))
            shortCircuitAfter = ulong.Parse(shortCircuitArg);

        var bounds = new DateTimeRangeBounds(OptionalDateTimeQuery("fromDateUtc"), OptionalDateTimeQuery("toDateUtc"));
        var (events, _) = _dataStore.Value.Search(count, bounds, filter.Filter, filter.IndexExpression,
            startAtId, afterId, shortCircuitAfter, cancel: HttpContext.RequestAborted);

        var render = DefaultedBoolQuery("render");
        // `clef` takes precedence over the JSON entity form. `render` applies to both.
        if (DefaultedBoolQuery("clef"))
            return ToClef(events, render);

        return Json(events.Select(e => ToEntity(e, render)).ToList());
    }

    [HttpDelete, Route("signal"), Demand(Permission.Project)]
    public IActionResult DeleteInSignal()
    {
        var filter = GetCombinedFilter(null!);
        var bounds = new DateTimeRangeBounds(OptionalDateTimeQuery("fromDateUtc"), OptionalDateTimeQuery("toDateUtc"));

        // The store's delete reports no count, so the matching events are counted first.
        long deletedEventCount = 0;
        _dataStore.Value.EnumerateSearch((_, _) => { deletedEventCount++; return true; }, bounds, filter.Filter, filter.IndexExpression, cancel: HttpContext.RequestAborted);
        _dataStore.Value.Delete(bounds, filter.Filter, filter.IndexExpression, StorageSchema.Stream, HttpContext.RequestAborted);

        return Json(new DeleteResultPart { DeletedEventCount = deletedEventCount });
    }

    /// <summary>
    /// Sends each arriving event that matches as one text message, until either side closes.
    /// </summary>
    [HttpGet, Route("stream"), Demand(Permission.Read)]
    public async Task Stream()
    {
        CheckLicense();

        var filter = GetCombinedFilter(null!).Filter;
        // The predicate is prepared once per connection. Null means every arriving event is sent.
        var predicate = filter == null ? null : _dataStore.Value.PreparePredicate(filter);

        // Subscribed before the upgrade is answered, so the client sees every event stored after it connects.
        using var subscription = _broadcast.Value.Subscribe(StorageSchema.Stream, "WebSocket " + HttpContext.TraceIdentifier, StreamCapacity);
        await WebSocketHandler.AcceptWebSocket(HttpContext, HttpContext.WebSockets.WebSocketRequestedProtocols.FirstOrDefault(), async (socket, cancel) =>
        {
            ServerMetrics.WebSocketsOpened.Increment();
            try
            {
                WebSocketHandler.ReceiveUntilClose(socket, cancel);
                while (socket.State == WebSocketState.Open && !cancel.IsCancellationRequested)
                {
                    // When nothing is queued, the loop sleeps 100 ms before polling again.
                    if (!subscription.TryReceive(out var flat))
                        await Task.Delay(100);
                    else if (predicate == null || _dataStore.Value.Test(predicate, flat))
                    {
                        var json = new StringWriter();
                        // Streamed events are never rendered.
                        Serializer.Serialize(json, ToEntity(EventEncoder.Decode(flat), false));
                        await socket.SendAsync(Encoding.UTF8.GetBytes(json.ToString()), WebSocketMessageType.Text, true, cancel);
                    }
                }

                // When the client started the close, this side answers with its own close frame to
                // finish the handshake.
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
            }
            finally
            {
                ServerMetrics.WebSocketsClosed.Increment();
            }
        });
    }

    [HttpGet, Route("{id}"), Demand(Permission.Read)]
    public IActionResult GetSingle(string id)
    {
        CheckLicense();

        // An id that doesn't parse, a missing event and an event outside the principal's view all
        // give 404.
        if (!TryGetEvent(id, false, CurrentPrincipal, out var structuredEvent))
            return NotFound();

        var render = DefaultedBoolQuery("render");
        if (DefaultedBoolQuery("clef"))
            return ToClef(new[] { structuredEvent }, render);

        return Json(ToEntity(structuredEvent, render));
    }

    /// <summary>
    /// The snapshot is always formatted with rendering on, so the permalink keeps the message as it
    /// read then.
    /// </summary>
    internal bool TryGetClefDocument(string? eventId, bool ignoreCase, ISeqPrincipal principal, [NotNullWhen(true)] out string? clefDocument)
    {
        if (!TryGetEvent(eventId, ignoreCase, principal, out var structuredEvent))
        {
            clefDocument = null;
            return false;
        }

        var document = new StringWriter();
        EmissionFormatter.FormatEvent(structuredEvent, document, true, false);
        clefDocument = document.ToString();
        return true;
    }

    internal EventEntity? ClefDocumentToEntity(string? clefDocument, string? eventId, bool render)
    {
        // Returns null for an empty document and for one that doesn't convert back into an event.
        if (string.IsNullOrWhiteSpace(clefDocument))
            return null;

        if (!IngestEncoder.FromClefFormat(1, IngestionSerializer.Deserialize(new StringReader(clefDocument))!, Array.Empty<EventProperty>(),
                new AlwaysUseClientTimestamps(), long.MaxValue, out var creationData, out _))
            return null;

        var entity = ToEntity(EventEncoder.Decode(creationData.Value.Item1), render);
        // Without an eventId, the entity keeps the key generated for the snapshot.
        if (eventId != null)
        {
            // The snapshot's key isn't the stored event's, so links point at the event it was taken from.
            entity.Id = eventId;
            entity.Links["Self"] = Qualify("/" + eventId + "{?render,clef}");
        }

        return entity;
    }

    /// <summary>
    /// The principal's view filter applies, so an event outside it is reported as missing.
    /// </summary>
    bool TryGetEvent(string? eventId, bool ignoreCase, ISeqPrincipal principal, [NotNullWhen(true)] out StructuredEvent? structuredEvent)
    {
        // Every failing path leaves the out value null.
        structuredEvent = null;
        var key = EventAsDocument.ToEventKey(eventId, ignoreCase);
        // An id that isn't a valid event key is reported as missing, not as a bad request.
        if (key == null)
            return false;

        // The principal's own restrictions are combined into the filter, so a search can't reach
        // events hidden from them.
        var restriction = UserProvidedFilters.CombineAndRestrictFilter(LazyDocumentSession, principal, PermissionsCache);
        try
        {
            // The search starts at the key but may return the next matching event, so the key must
            // match exactly.
            var (events, _) = _dataStore.Value.Search(1, filter: restriction.Filter, startFrom: key);
            structuredEvent = events.SingleOrDefault(e => e.Key.Equals(key.Value));
        }
        catch (Exception ex) when (ex is Flare.Ffi.Result.FlareException or SeqUserException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            // A missing key is a user error to the engine, and a key that holds no valid timestamp
            // fails while the search's bounds are built.
            return false;
        }

        return structuredEvent != null;
    }

    /// <summary>
    /// An absent parameter gives null. A present but invalid one gives 400, unlike TryGetEvent,
    /// which treats a bad id as missing.
    /// </summary>
    Key? ReadOptionalEventKey(string queryParameterName)
    {
        var value = (string?)Request.Query[queryParameterName];
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return EventAsDocument.ToEventKey(value, false) ??
               throw new BadRequestException($"The `{queryParameterName}` parameter is not a valid event id.", System.Net.HttpStatusCode.BadRequest);
    }

    /// <summary>
    /// Reads throw a 400 BadRequestException while the license is invalid.
    /// </summary>
    void CheckLicense()
    {
        if (!_licenseStatus.Value.IsValid)
            throw new BadRequestException("There is a problem with the Seq license.", System.Net.HttpStatusCode.BadRequest);
    }

    /// <summary>
    /// Writes one CLEF document per line. An empty sequence gives an empty body.
    /// </summary>
    static IActionResult ToClef(IEnumerable<StructuredEvent> structuredEvents, bool render)
    {
        var payload = new StringWriter();
        foreach (var structuredEvent in structuredEvents)
        {
            EmissionFormatter.FormatEvent(structuredEvent, payload, render, true);
            payload.WriteLine();
        }

        return Content(IngestEncoder.ClefMediaType, payload.ToString());
    }

    EventEntity ToEntity(StructuredEvent e, bool render)
    {
        var eventId = EventAsDocument.ToEventDocumentId(e.Key);
        var entity = new EventEntity
        {
            Id = eventId,
            Timestamp = e.Timestamp.ToApiString(),
            MessageTemplateTokens = GetTokens(e),
            Properties = e.Properties.Select(p => new EventPropertyPart(p.Key, p.Value)).ToList(),
            EventType = e.EventType.HasValue ? $"${e.EventType.Value:X8}" : null!,
            Level = e.Level ?? "Information",
            Exception = e.Exception!
        };

        entity.Links.Add("Self", Qualify("/" + eventId + "{?render,clef}"));
        entity.Links.Add("Group", Qualify("/resources"));

        // A stored message takes precedence over rendering the template.
        if (render)
            entity.RenderedMessage = e.Message ?? Render(e, e.MessageTemplate);

        return entity;
    }

    static string Render(StructuredEvent e, string? messageTemplate)
    {
        // No template renders as an empty string.
        if (messageTemplate == null)
            return "";

        var rendered = new StringWriter();
        MessageTemplateSyntax.Render(MessageTemplateSyntax.Parse(messageTemplate), e.Properties, e.Renderings, rendered);
        return rendered.ToString();
    }

    static List<MessageTemplateTokenPart> GetTokens(StructuredEvent e)
    {
        // With no template, the message becomes a single text token, or the list is empty when
        // there is no message either.
        if (e.MessageTemplate == null)
            return e.Message == null ? new List<MessageTemplateTokenPart>() : new List<MessageTemplateTokenPart> { new() { Text = e.Message } };

        var tokens = new List<MessageTemplateTokenPart>();
        // Index into the stored renderings. It advances once per formatted token.
        var nextRendering = 0;
        foreach (var token in MessageTemplateSyntax.Parse(e.MessageTemplate).Tokens)
        {
            if (token is not PropertyToken pt)
            {
                tokens.Add(new MessageTemplateTokenPart { Text = token.ToString() });
                continue;
            }

            var part = new MessageTemplateTokenPart { PropertyName = pt.PropertyName };
            // E.g. "{Elapsed:0.0}" is 13 characters against 9 for "{" + "Elapsed" + "}", so its
            // raw text is kept.
            var rawText = pt.ToString();
            // Only a token with a format, alignment or hint differs from "{" + name + "}".
            if (rawText.Length != pt.PropertyName.Length + 2)
                part.RawText = rawText;

            // Formatted tokens are sent pre-rendered, from the stored renderings, which follow the
            // formatted tokens in order.
            if (pt.Format != null)
            {
                // The index still advances when no stored rendering is left, so later tokens never
                // take an earlier token's rendering.
                var renderings = e.Renderings != null && nextRendering < e.Renderings.Count ? new[] { e.Renderings[nextRendering] } : null;
                ++nextRendering;
                var formatted = new StringWriter();
                // A one-token template renders only this property's text.
                MessageTemplateSyntax.Render(new MessageTemplate(new MessageTemplateToken[] { pt }), e.Properties, renderings, formatted);
                part.FormattedValue = formatted.ToString();
            }

            tokens.Add(part);
        }

        return tokens;
    }
}
