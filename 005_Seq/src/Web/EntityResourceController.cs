/*
 * Generic base for REST controllers that list, fetch, create, update and remove stored documents
 * exposed as API entities. Each operation converts between TEntity (the request and response form)
 * and TDocument (the stored form) through overridable mapping methods. Ids are checked against the
 * document type's id prefix. Storing or deleting is wrapped in an audit operation when the
 * subclass opts in and the audit log is enabled. The collection path segment comes from the entity
 * type name and fixes the links each entity carries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Data;
using Seq.Features.Audit;
using Seq.Metastore.Documents;
using Seq.Metastore.Serialization;
using Seq.Engine.Util;

namespace Seq.Web;

abstract class EntityResourceController<TEntity, TDocument> : ResourceController, IEntityResourceControllerDependencies
    where TEntity : Entity, new()
    where TDocument : Document
{
    protected EntityResourceController() :
        this(CollectionPathSegment<TEntity>())
    {
    }

    protected EntityResourceController(string collectionPathSegment) :
        base(collectionPathSegment)
    {
        // Tags the logger with the concrete subclass type, not this generic base.
        Log = Serilog.Log.ForContext(GetType());
    }

    /// <summary>
    /// Removes every "Entity" occurrence from the type name, lower-cases the rest, then passes it
    /// to Language.Pluralize with a count of 2.
    /// </summary>
    static string CollectionPathSegment<T>() => Language.Pluralize(typeof(T).Name.Replace("Entity", "").ToLowerInvariant(), 2);

    /// <summary>
    /// Links into another entity type's collection by swapping this controller's segment in
    /// ControllerPath for that type's segment.
    /// </summary>
    protected Link QualifyFor<TModuleEntity>(string relative) => new Link(PathOf<TModuleEntity>() + relative);

    string PathOf<TModuleEntity>() => PathOf(CollectionPathSegment<TModuleEntity>());

    public required IComponentContext ComponentContext { get; set; }
    
    public required IAuditLog AuditLog { get; set; }

    protected Serilog.ILogger Log { get; }

    /// <summary>
    /// Auditing is opt-in. A subclass that returns true here must also override the matching
    /// BeginAudit methods, because the defaults throw NotImplementedException.
    /// </summary>
    protected virtual bool CanAuditEntity => false;

    protected virtual string AuditEntityName => typeof(TEntity).Name.Replace("Entity", "");

    protected bool IsAuditingEnabled => CanAuditEntity && AuditLog.IsEnabled;

    /// <summary>
    /// Clones the document before mutation, because ToExistingDocument is then given the same
    /// loaded instance to change. Returns null when auditing is off.
    /// </summary>
    TDocument? PrepareAuditBefore(TDocument before) => IsAuditingEnabled ? DocumentSerializer.Clone(before) : default;

    protected virtual AuditOperation BeginAuditCreate(TDocument document)
        => throw new NotImplementedException("Entity type is audited but no begin event is configured.");

    /// <summary>
    /// When auditing is off this returns AuditOperation.None, and the callers invoke Fail or
    /// Complete on it just as on a real audit.
    /// </summary>
    AuditOperation DoBeginAuditCreate(TDocument document) => IsAuditingEnabled ? BeginAuditCreate(document) : AuditOperation.None;

    protected virtual AuditOperation BeginAuditUpdate(TDocument before, TDocument after)
        => throw new NotImplementedException("Entity type is audited but no update event is configured.");

    AuditOperation DoBeginAuditUpdate(TDocument? before, TDocument after) =>
        IsAuditingEnabled ? BeginAuditUpdate(before ?? throw new ArgumentNullException(nameof(before)), after) : AuditOperation.None;

    protected virtual AuditOperation BeginAuditRemove(TDocument document)
        => throw new NotImplementedException("Entity type is audited but no update event is configured.");

    AuditOperation DoBeginAuditRemove(TDocument document) => IsAuditingEnabled ? BeginAuditRemove(document) : AuditOperation.None;

    protected virtual void OnCreated(TDocument document)
    {
    }

    protected virtual void OnUpdated(TDocument document)
    {
    }

    protected virtual void OnRemoving(TDocument document)
    {
    }

    protected virtual void OnRemoved(TDocument document)
    {
    }

    protected IActionResult GetManyEntities()
    {
        var items = Items();
        var entities = items.Select(ToEntity);
        return Json(entities.ToArray(), false);
    }

    /// <summary>
    /// By default lists every stored document of the type. Subclasses can override this to narrow
    /// or reorder the set that GetManyEntities returns.
    /// </summary>
    protected virtual IEnumerable<TDocument> Items() => DocumentSession.LoadAll<TDocument>();

    /// <summary>
    /// Order matters. An id is assigned if missing, and the audit begins before storing. A failed
    /// store is recorded as failed and rethrown. Complete, OnCreated and the 201 response run only
    /// after a successful store.
    /// </summary>
    protected async Task<IActionResult> CreateEntityAsync()
    {
        var entity = await ReadBodyAsync<TEntity>();
        var document = ToNewDocument(entity);

        // ToNewDocument may already have set an id. Otherwise the session allocates a new one for
        // this document type.
        if (document.Id is null)
            document.Id = DocumentSession.NewId<TDocument>();

        // Audit can throw; on audit failure we want to abort without storing.
        using var audit = DoBeginAuditCreate(document);

        try
        {
            DocumentSession.Store(document);
        }
        catch (Exception ex)
        {
            audit.Fail(ex, $"{AuditEntityName} creation failed");
            throw;
        }
        
        audit.Complete($"{AuditEntityName} created");
        OnCreated(document);
        var created = ToEntity(document);
        // The Location header is the entity's Self link: the collection path plus "/" plus the new
        // id.
        return Json(created, false).SetStatusCode(201).SetHeader("Location", created.Links["Self"].GetUri());
    }

    protected IActionResult GetSingleEntity(string id)
    {
        if (!LoadSingle(id, out var document)) return NotFound();
        var entity = ToEntity(document);
        return Json(entity, false);
    }

    protected virtual bool LoadSingle(string id, [NotNullWhen(true)] out TDocument? document)
    {
        // Validation runs before the load, so an id with the wrong prefix throws a 404
        // BadRequestException and is audited, rather than returning false.
        ValidateId(id, "load");
        return DocumentSession.TryLoad(id, out document);
    }

    /// <summary>
    /// Steps: validate the id, read the body, load the existing document (404 if absent), reject a
    /// body whose Id differs, snapshot for auditing, apply the entity onto the document, then store
    /// it under audit.
    /// </summary>
    protected async Task<IActionResult> UpdateEntityAsync(string id)
    {
        ValidateId(id, "update");

        var entity = await ReadBodyAsync<TEntity>();
        if (!DocumentSession.TryLoad<TDocument>(id, out var document))
            return new NotFoundResult();
        // Comparing against the loaded document's id stops a posted body from being applied to a
        // resource other than the one the URL names. A mismatch is also recorded as possible
        // probing.
        if (entity.Id != document.Id)
        {
            AuditOperation.Record(AuditLog, CurrentPrincipal, "Integrity", "ApiMisuse", "Potential probing; request by {CurrentPrincipal} to update {EntityType} with mismatched id", CurrentPrincipal, typeof(TDocument).Name);
            return BadRequest("The `Id` of the posted entity does not match the resource.");
        }

        // The snapshot must be taken before ToExistingDocument runs, or the before and after
        // states in the audit would be identical.
        var auditBefore = PrepareAuditBefore(document);
        ToExistingDocument(entity, document);

        // Audit can throw; if it throws in a way that should abandon the update, we want to abort without storing, and that's
        // a special case for optimistic concurrency failures that simply abort the current processing unit.
        using var audit = DoBeginAuditUpdate(auditBefore, document);
        
        try
        {
            DocumentSession.Store(document);
        }
        catch (Exception ex) when (AuditOperation.ShouldAbandon(ex))
        {
            audit.Abandon(ex, $"{AuditEntityName} was not updated");
            throw;
        }
        catch (Exception ex)
        {
            audit.Fail(ex, $"{AuditEntityName} update failed");
            throw;
        }
        
        audit.Complete($"{AuditEntityName} updated");
        OnUpdated(document);
        var updated = ToEntity(document);
        return Json(updated, false);
    }

    protected IActionResult RemoveEntity(string id)
    {
        ValidateId(id, "remove");
        if (!DocumentSession.TryLoad<TDocument>(id, out var document)) return NotFound();
        // OnRemoving runs before the deletion plan is checked, so it runs even when the removal is
        // then refused.
        OnRemoving(document);
        var plan = new DeletionPlan(DocumentSession, ComponentContext);
        // The plan can refuse the removal with an error message. That becomes a 400 response
        // before anything is deleted or audited.
        if (!plan.TryScheduleRemove(document, out var error))
            return BadRequest(error);
        using var audit = DoBeginAuditRemove(document);
        try
        {
            plan.Apply();
        }
        catch (Exception ex)
        {
            audit.Fail(ex, $"{AuditEntityName} removal failed");
            throw;
        }
        audit.Complete($"{AuditEntityName} removed");
        OnRemoved(document);
        return Ok();
    }

    /// <summary>
    /// A blank id throws ArgumentException. An id must also start with TDocument's prefix (ordinal,
    /// case-sensitive). Otherwise the attempt is audited as API misuse and a 404
    /// BadRequestException is thrown, so an id belonging to another document type looks like a
    /// missing resource.
    /// </summary>
    void ValidateId(string id, string action)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An id is required.");
        var expectedPrefix = MetastoreDocument.GetIdPrefix<TDocument>();
        if (!id.StartsWith(expectedPrefix, StringComparison.Ordinal))
        {
            AuditOperation.Record(AuditLog, CurrentPrincipal, "Integrity", "ApiMisuse", "Attempt by user {CurrentPrincipal} to {Action} {RequestedId} as a/an {EntityType}", CurrentPrincipal, action, id, typeof(TDocument).Name);
            throw new BadRequestException($"The resource `{id}` was not found on this server.", System.Net.HttpStatusCode.NotFound);
        }
    }

    protected IActionResult GetTemplateEntity()
    {
        var entity = MakeTemplate();
        // The Create link points at the collection root, api/<segment>/, where new entities are
        // posted.
        entity.Links.Add("Create", Qualify("/"));
        return Json(entity, false);
    }

    /// <summary>
    /// If overridden, a template can present multiple possible type for the entity. This can be used, e.g., for creating a polymorphic endpoint where
    /// different implementations of the same entity type can be created.
    /// </summary>
    protected virtual TEntity MakeTemplate() => new();

    protected virtual TEntity ToEntity(TDocument document)
    {
        // The base entity carries only its Id, a Self link with {id} filled in literally, and a
        // Group link to the collection's resource description.
        var entity = new TEntity { Id = document.Id };
        entity.Links.Add("Self", Qualify("/{id}", new { id = document.Id }));
        entity.Links.Add("Group", Qualify("/resources"));
        return entity;
    }

    protected virtual TDocument ToNewDocument(TEntity entity)
    {
        // TDocument must have a public parameterless constructor. The fields are then filled by
        // ToExistingDocument, so create and update share one mapping.
        var document = Activator.CreateInstance<TDocument>();
        ToExistingDocument(entity, document);
        return document;
    }

    /// <summary>
    /// Does nothing by default. Subclasses copy the posted entity's fields onto the document here,
    /// for both new and existing documents.
    /// </summary>
    protected virtual void ToExistingDocument(TEntity entity, TDocument document)
    {
    }
}
