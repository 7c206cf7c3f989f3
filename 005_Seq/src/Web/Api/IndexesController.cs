/*
 * Serves an HTTP API that lists, fetches and removes the indexes kept for signals, alerts and
 * expression indexes. Load reads those documents from the document session and keeps only the ones
 * that need an index, optionally narrowed to one index id. It then joins each one with size
 * statistics from the event store and with the failing flag from the current index state, using
 * one From* mapper per kind. Get and Remove parse the public id (the prefix plus the Guid in "n"
 * form) before loading. Removal works only for signal indexes, and it works by clearing the
 * signal's IndexId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using Seq.Api;
using Seq.Api.Model;
using Seq.Api.Model.Indexes;
using Seq.Data;
using Seq.Data.Alerting;
using Seq.Data.Security;
using Seq.Data.Signals;
using Seq.Data.Storage;
using Seq.Data.Users;
using Seq.Engine;
using Seq.Engine.Events;
using Seq.Engine.Indexes;
using Seq.Features.Audit;
using Seq.Metastore.Documents;
using Seq.Web.Security;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace Seq.Web.Api;

[Route("api/indexes")]
class IndexesController(Lazy<IEventStoreDiagnostics> eventStore, Lazy<IAuditLog> auditLog)
    : ResourceController("indexes")
{
    const string IndexIdPrefix = "index-";

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.Project)]
    public IActionResult Get(string id)
    {
        // TryParseId returns false only when the text after the prefix is not a 32-digit Guid; a
        // blank id or a missing prefix throws instead.
        if (!TryParseId(id, "get", out var indexId))
            return NotFound();

        // Load already filters by the index id, and SingleOrDefault throws if more than one entity
        // matches it.
        var entity = Load(indexId).SingleOrDefault();
        if (entity == null)
            return NotFound();

        return Json(entity);
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.Project)]
    public IActionResult GetMany()
    {
        // With no id, Load returns every indexed signal, then every alert, then every expression
        // index.
        return Json(Load());
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.Project)]
    public IActionResult Remove(string id)
    {
        if (!TryParseId(id, "remove", out var indexId))
            return NotFound();

        var index = Load(indexId).SingleOrDefault();
        if (index == null)
            return NotFound();

        // Only signal indexes can be suppressed here; expression indexes go through their own
        // resource and alert indexes are refused.
        switch (index.IndexedEntityType)
        {
            case IndexedEntityType.ExpressionProperty:
                return BadRequest("To suppress expression indexes, delete the corresponding expression index.");

            case IndexedEntityType.Alert:
                return BadRequest("Alert indexes cannot be suppressed.");

            case IndexedEntityType.Signal:
                Log.Information("Suppressing indexing of signal {SignalId}", index.IndexedEntityId);
                var signal = DocumentSession.Load<Signal>(index.IndexedEntityId);
                // Clearing IndexId detaches the signal from its index, and the updated signal is
                // stored back through the document session.
                signal.IndexId = null;
                DocumentSession.Store(signal);
                return Ok();

            default:
                // Any other enum value fails the request with an exception rather than a client
                // error.
                throw new InvalidOperationException($"Unsupported index type `{index.IndexedEntityType}`.");
        }
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    IEnumerable<IndexEntity> Load(Guid? indexId = null)
    {
        // Maps user id to username so the From* mappers can fill OwnerUsername.
        var usernames = DocumentSession.LoadAll<User>().ToDictionary(u => u.Id, u => u.Username);
        // Without an "indexstate-current" document an empty state is used, so no index reports
        // failing.
        if (!DocumentSession.TryLoad<IndexState>("indexstate-current", out var indexState))
            indexState = new IndexState([]);

        // A null indexId turns off the id filter; signals and alerts must also have RequiresIndex
        // set to appear.
        var indexedSignals = DocumentSession.LoadAll<Signal>()
            .Where(s => s.RequiresIndex && (indexId == null || s.IndexId == indexId));

        var indexedAlerts = DocumentSession.LoadAll<Alert>()
            .Where(a => (indexId == null || indexId == a.IndexId) && a.RequiresIndex);
        
        var expressionIndexToSignals = DocumentSession.LoadAll<ExpressionIndex>()
            .Where(e => indexId == null || indexId == e.IndexId);

        // Keyed by index Guid; an index with no entry here reports zero storage bytes.
        var indexes = eventStore.Value.QueryAllIndexStatistics(HttpContext.RequestAborted).ToDictionary(i => i.IndexId.AsGuid());

        // Where and Select are deferred, so the mappers run only when the result is enumerated,
        // for example by SingleOrDefault or JSON serialization.
        return indexedSignals.Select(s => FromIndexedSignal(s, indexes, usernames, indexState))
            .Concat(indexedAlerts.Select(a => FromAlert(a, indexes, usernames, indexState)))
            .Concat(expressionIndexToSignals.Select(e => FromExpressionIndex(e, indexes, indexState)));
    }
    
    protected override ResourceGroup DescribeResourceGroup()
    {
        var g = base.DescribeResourceGroup();
        // Adds templates for single-item and collection links to the resource description.
        g.Links["Item"] = Qualify("/{id}");
        g.Links["Items"] = Qualify("/");
        return g;
    }

    IndexEntity FromExpressionIndex(ExpressionIndex expressionIndex, IReadOnlyDictionary<Guid, IndexStatistics> indexes, IndexState indexState)
    {
        var id = FormatId(expressionIndex.IndexId);
        return new IndexEntity
        {
            Id = id,
            IndexedEntityId = expressionIndex.Id,
            Label = expressionIndex.Expression,
            IndexedEntityType = IndexedEntityType.ExpressionProperty,
            StorageBytes = (ulong)(indexes.TryGetValue(expressionIndex.IndexId, out var stats) ? stats.SizeBytes : 0),
            IsIndexingFailing = indexState.IsIndexFailing(expressionIndex.IndexId),
            Links = MakeEntityLinks(id)
        };
    }

    IndexEntity FromIndexedSignal(Signal signal, IReadOnlyDictionary<Guid, IndexStatistics> indexes, IReadOnlyDictionary<string,string> usernames, IndexState indexState)
    {
        // IndexId!.Value throws if the signal has no index id.
        var id = FormatId(signal.IndexId!.Value);
        string? owner = null;
        // Owner stays null when the signal has no owner or its owner id matches no loaded user.
        if (signal.OwnerId != null && usernames.TryGetValue(signal.OwnerId, out var username))
            owner = username;
        return new IndexEntity
        {
            Id = id,
            IndexedEntityId = signal.Id,
            Label = signal.Title,
            OwnerUsername = owner,
            IndexedEntityType = IndexedEntityType.Signal,
            StorageBytes = (ulong)(signal.IndexId != null && indexes.TryGetValue(signal.IndexId.Value, out var stats) ? stats.SizeBytes : 0),
            IsIndexingFailing = signal.IndexId != null && indexState.IsIndexFailing(signal.IndexId.Value),
            Links = MakeEntityLinks(id)
        };
    }

    IndexEntity FromAlert(Alert alert, IReadOnlyDictionary<Guid, IndexStatistics> indexes, IReadOnlyDictionary<string, string> usernames, IndexState indexState)
    {
        var id = FormatId(alert.IndexId);
        string? owner = null;
        if (alert.OwnerId != null && usernames.TryGetValue(alert.OwnerId, out var username))
            owner = username;
        
        return new IndexEntity
        {
            Id = id,
            IndexedEntityId = alert.Id,
            Label = alert.Title,
            OwnerUsername = owner,
            IndexedEntityType = IndexedEntityType.Alert,
            StorageBytes = (ulong)(indexes.TryGetValue(alert.IndexId, out var stats) ? stats.SizeBytes : 0),
            IsIndexingFailing = indexState.IsIndexFailing(alert.IndexId),
            Links = MakeEntityLinks(id)
        };
    }

    LinkCollection MakeEntityLinks(string id)
    {
        // Self fills the id template with this entity's public id; Group points to the resources
        // description.
        return new LinkCollection
        {
            {"Self", Qualify("/{id}", new {id = id})},
            {"Group", Qualify("/resources")}
        };
    }

    static string FormatId(Guid indexId)
    {
        // "n" formatting gives 32 hex digits with no hyphens or braces, the same format that
        // TryParseId parses.
        return $"{IndexIdPrefix}{indexId:n}";
    }
    
    bool TryParseId(string? id, string action, [NotNullWhen(true)] out Guid? indexId)
    {
        // A blank id is rejected with an exception rather than a false return.
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("An id is required.");

        // The comparison is ordinal and case-sensitive, so "Index-" or "INDEX-" fails the prefix
        // test.
        if (!id.StartsWith(IndexIdPrefix, StringComparison.Ordinal))
        {
            // An id with the wrong prefix is written to the audit log as API misuse, with the
            // action name and the requested id, before the request fails.
            AuditOperation.Record(auditLog.Value, CurrentPrincipal, "Integrity", "ApiMisuse",
                "Attempt by user {CurrentPrincipal} to {Action} {RequestedId} as a/an {EntityType}", CurrentPrincipal, action, id, "Index");

            // The exception carries a NotFound status, so the caller sees the same status as for
            // an unknown index.
            throw new BadRequestException("The resource `" + id + "` was not found on this server.",
                HttpStatusCode.NotFound);
        }

        // The remainder must be exactly 32 hex digits; for example, a hyphenated Guid after the
        // prefix yields false, which Get and Remove turn into NotFound.
        if (Guid.TryParseExact(id[IndexIdPrefix.Length..], "n", out var g))
        {
            indexId = g;
            return true;
        }
        indexId = null;
        return false;
    }
}
