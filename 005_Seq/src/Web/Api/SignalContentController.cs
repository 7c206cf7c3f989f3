/*
 * Serves as the base for API controllers that run queries scoped by a signal. It loads stored
 * signals and merges the request's `filter` and `signal` query parameters with any posted
 * evaluation context into one restricted filter. ReadPostedEvaluationContextAsync builds the
 * context first, and its Signal and Variables then feed GetCombinedFilter. EnableEventStoreTracing
 * optionally wraps query work in a TracedOperation, and disposing that operation ends both the
 * event store trace context and the logger activity.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;
using Seq.Data.Signals;
using Seq.Engine.Events;
using Seq.Features.Filtering;
using Serilog.Events;
using SerilogTracing;

namespace Seq.Web.Api;

abstract class SignalContentController : ResourceController
{
    /// <summary>
    /// Shared upper bound that derived controllers can apply to requested query timeouts.
    /// </summary>
    protected static readonly TimeSpan MaximumQueryTimeout = TimeSpan.FromHours(24);
        
    protected SignalContentController(string collectionPathSegment) :
        base(collectionPathSegment)
    {
    }

    protected Signal LoadSignal(string signalId)
    {
        // The id returned by RequireId, not the raw argument, is what the load uses.
        signalId = RequireId<Signal>(signalId);
        return DocumentSession.Load<Signal>(signalId);
    }

    protected IndexedFilter GetCombinedFilter(EvaluationContext evaluationContext)
    {
        var filter = (string?)Request.Query["filter"];
        var signal = Request.Query["signal"];
        // The posted signal and variables are optional: with no evaluation context, the
        // null-conditional access passes null for both. Combining and restricting by the
        // principal's permissions happens in UserProvidedFilters.
        return UserProvidedFilters.CombineAndRestrictFilter(LazyDocumentSession, CurrentPrincipal, PermissionsCache, evaluationContext?.Signal, signal, filter, evaluationContext?.Variables);
    }

    protected async Task<EvaluationContext> ReadPostedEvaluationContextAsync()
    {
        EvaluationContextPart contextPart;
        if (AcceptedApiVersion < 9)
        {
            // Before version 9, the body of these requests was just a signal.
            
            contextPart = new EvaluationContextPart
            {
                Signal = await ReadBodyAsync<SignalEntity>() 
            };
        }
        else
        {
            contextPart = await ReadBodyAsync<EvaluationContextPart>();
        }

        // Variables pass through as posted, so a body without variables leaves the map null.
        var evaluationContext = new EvaluationContext
        {
            Variables = (Dictionary<string, object?>?)contextPart.Variables
        };
        
        if (contextPart.Signal != null)
        {
            // A blank title becomes "Unsaved" before mapping, so both the Signal constructor and
            // MapToExistingDocument receive a title.
            if (string.IsNullOrEmpty(contextPart.Signal!.Title))
                contextPart.Signal!.Title = "Unsaved";
            
            evaluationContext.Signal = new Signal(contextPart.Signal.Title);
            SignalsController.MapToExistingDocument(contextPart.Signal, evaluationContext.Signal);
            // This overwrites the title that MapToExistingDocument copied from the entity. For
            // example, a posted title "Errors" yields "Ephemeral Signal (Errors)", and a blank one
            // yields "Ephemeral Signal (Unsaved)".
            evaluationContext.Signal.Title = $"Ephemeral Signal ({contextPart.Signal.Title})";
            // The null-forgiving operator only silences the nullability warning; the id keeps
            // whatever Normalize returns.
            evaluationContext.Signal.Id = Normalize(contextPart.Signal.Id)!;
        }

        return evaluationContext;
    }

    // Wraps the inner body of requests that execute queries against the event store,
    // providing end-to-end context via logging.
    protected static TracedOperation? EnableEventStoreTracing(bool begin, string endpoint, [CallerMemberName] string? callerMemberName = null)
    {
        // When tracing is not requested, callers get null, and a using statement over a null
        // resource does nothing on disposal.
        if (!begin)
            return null;

        var activity = Serilog.Log.Logger.StartActivity("Trace-enabled endpoint {Endpoint}", endpoint);
        activity.AddProperty("CallerMemberName", callerMemberName);
        
        var traceCtx = EventStoreTraceContext.Begin();
        return new TracedOperation(activity, traceCtx);
    }

    protected sealed class TracedOperation : IDisposable
    {
        private LoggerActivity _activity;
        private EventStoreTraceContext _context;
        /// <summary>
        /// Stays null until SetStatus is called. Dispose completes the activity with a level and
        /// exception only when a status was set; otherwise it just disposes it.
        /// </summary>
        private (LogEventLevel Level, Exception? Ex)? _status;

        public TracedOperation(LoggerActivity activity, EventStoreTraceContext ctx)
        {
            _activity = activity;
            _context = ctx;
        }

        public void SetStatus(LogEventLevel level, Exception? ex)
        {
            _status = (level, ex);
        }
        
        public void Dispose()
        {
            _context.Dispose();
            if (_status != null)
                _activity.Complete(_status.Value.Level, _status.Value.Ex);
            _activity.Dispose();
        }
    }
    
    /// <summary>
    /// Carries the optional ad hoc signal and variable values read from a posted body through to
    /// GetCombinedFilter.
    /// </summary>
    protected class EvaluationContext
    {
        public Signal? Signal { get; set; }
        public Dictionary<string, object?>? Variables { get; set; }
    }
}
