/*
 * Gives signal-facing API controllers shared helpers: loading a stored signal by id, building a
 * temporary signal and variables from a posted request body, and optional tracing of a request.
 * The posted body's shape depends on the accepted API version. EnableEventStoreTracing starts a
 * logger activity and an event store trace context together, and the returned TracedOperation must
 * be disposed to end both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using SerilogTracing;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;
using Seq.Data.Signals;
using Seq.Engine.Events;
using Serilog.Events;
// ReSharper disable PossibleMultipleEnumeration

#pragma warning disable 1591

namespace Seq.Server.Web.Api
{
    /// <summary>
    /// Serves endpoints for requests directly to signals.
    /// </summary>
    abstract class SignalContentController : ResourceController
    {
        protected SignalContentController(string collection) : base(collection) {}

        protected Signal LoadSignal(string signalId)
        {
            var doc = DocumentSession.Load<Signal>(RequireId<Signal>(signalId));
            return doc;
        }

        /// <summary>
        /// Version 9 and later post a context holding both a signal and variables; older clients
        /// post a bare signal, so Variables stays null for them.
        /// </summary>
        protected EvaluationContext ReadPostedEvaluationContext()
        {
            EvaluationContextPart ctx;
            if (AcceptedApiVersion >= 9)
            {
                ctx = ReadBody<EvaluationContextPart>();
            }
            else
            {
                ctx = new EvaluationContextPart { Signal = ReadBody<SignalEntity>() };
            }

            var result = new EvaluationContext
            {
                Variables = ctx.Variables,
            };

            if (ctx.Signal != null)
            {
                // A missing title becomes "Unsaved", so the final title reads "Ephemeral Signal
                // (Unsaved)".
                if (string.IsNullOrEmpty(ctx.Signal.Title))
                    ctx.Signal.Title = "Unsaved";
                
                // The posted entity is mapped onto a fresh document, then the title is rewritten
                // to mark the signal as ephemeral and the posted id is normalized.
                result.Signal = new Signal(ctx.Signal.Title);
                SignalsController.MapToExistingDocument(ctx.Signal, result.Signal);
                result.Signal.Title = "Ephemeral Signal (" + ctx.Signal.Title + ")";
                result.Signal.Id = Normalize(ctx.Signal.Id);
            }

            return result;
        }
        
        protected class EvaluationContext
        {
            public Signal Signal { get; set; }
            public Dictionary<string, object> Variables { get; set; }
        }

        protected sealed class TracedOperation : IDisposable
        {
            private readonly LoggerActivity _activity;
            private readonly EventStoreTraceContext _traceContext;

            public TracedOperation(LoggerActivity activity, EventStoreTraceContext ctx)
            {
                _activity = activity;
                _traceContext = ctx;
            }

            (LogEventLevel Level, Exception Exception)? _status;

            public void SetStatus(LogEventLevel level, Exception ex) => _status = (level, ex);

            public void Dispose()
            {
                // The trace context ends before the activity is completed and disposed.
                _traceContext.Dispose();
                
                if (_status != null)
                    _activity.Complete(_status.Value.Level, _status.Value.Exception);
                
                _activity.Dispose();
            }
        }
        
        /// <summary>
        /// Returns null when begin is false, which a using statement accepts; callerMemberName
        /// defaults to the calling method's name and is recorded on the activity.
        /// </summary>
        protected static TracedOperation EnableEventStoreTracing(bool begin, string endpoint, [CallerMemberName] string callerMemberName = null)
        {
            if (!begin)
                return null;

            var activity = Serilog.Log.Logger.StartActivity("Trace-enabled endpoint {Endpoint}", endpoint);
            activity.AddProperty("CallerMemberName", callerMemberName);
            var ctx = EventStoreTraceContext.Begin();
            return new TracedOperation(activity, ctx);
        }
    }
}
