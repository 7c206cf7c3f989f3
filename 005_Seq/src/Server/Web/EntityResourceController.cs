/*
 * Base for REST controllers that expose one kind of stored document as API entities, with list,
 * get, create, update, remove and template actions. Each action loads or stores through
 * DocumentSession and maps between document and entity with the overridable ToEntity,
 * ToNewDocument and ToExistingDocument. The On* hooks fire only after success. Each write is
 * wrapped in an audit operation that is begun before the store, failed and rethrown on exception,
 * and completed afterwards; AuditOperation.None is used when auditing is off. Ids must carry the
 * document type's prefix, and a mismatch is recorded as API misuse.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Autofac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Seq.Api.Model;
using Seq.Data;
using Seq.Engine.Util;
using Seq.Metastore.Documents;
using Seq.Metastore.Serialization;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Security;

namespace Seq.Server.Web;

abstract class EntityResourceController<TEntity, TDocument> : ResourceController, IEntityResourceControllerDependencies
	where TEntity : Entity, new()
	where TDocument : Document
{
	/// <summary>
	/// Strips "Entity" from the type name, lowercases it and applies Pluralize(2); for example,
	/// "SignalEntity" becomes "signal" before pluralizing.
	/// </summary>
	static string CollectionName<T>()
	{
		return typeof(T).Name.Replace("Entity", "").ToLowerInvariant().Pluralize(2);
	}

	public required IComponentContext ComponentContext { get; set; }

	public required IAuditLog AuditLog { get; set; }

	protected Serilog.ILogger Log { get; }

	protected EntityResourceController() : this(CollectionName<TEntity>())
	{
	}

	protected EntityResourceController(string collectionName) : base(collectionName)
	{
		// The log context is the concrete subclass type, not this base.
		Log = Serilog.Log.ForContext(GetType());
	}

	/// <summary>
	/// Links into another entity type's collection by swapping the collection name in this
	/// controller's path.
	/// </summary>
	protected Link QualifyFor<TModuleEntity>(string relative)
	{
		var path = PathOf<TModuleEntity>();
		return new Link(path + relative);
	}

	string PathOf<TModuleEntity>()
	{
		return PathOf(CollectionName<TModuleEntity>());
	}

	/// <summary>
	/// Subclasses that return true here must also override the three BeginAudit* methods, because
	/// the base versions throw.
	/// </summary>
	protected virtual bool CanAuditEntity => false;

	protected virtual string AuditEntityName => typeof(TEntity).Name.Replace("Entity", "");

	/// <summary>
	/// Auditing needs both the entity opting in and the audit log being enabled.
	/// </summary>
	protected bool IsAuditingEnabled => CanAuditEntity && AuditLog.IsEnabled;

	/// <summary>
	/// Takes DocumentSerializer.Clone of the loaded document before ToExistingDocument changes it
	/// in place, so the update audit receives both states. Returns null when auditing is off.
	/// </summary>
	TDocument? PrepareAuditBefore(TDocument before)
	{
		if (!IsAuditingEnabled)
			return null;

		return DocumentSerializer.Clone(before);
	}

	protected virtual AuditOperation BeginAuditCreate(TDocument document)
	{
		// Override when implementing an audited entity
		throw new NotImplementedException("Entity type is audited but no begin event is configured.");
	}

	AuditOperation DoBeginAuditCreate(TDocument document)
	{
		if (!IsAuditingEnabled)
			return AuditOperation.None;

		return BeginAuditCreate(document);
	}

	protected virtual AuditOperation BeginAuditUpdate(TDocument before, TDocument after)
	{
		// Override when implementing an audited entity
		throw new NotImplementedException("Entity type is audited but no update event is configured.");
	}

	/// <summary>
	/// before is null only if auditing was off at PrepareAuditBefore but on here, and that case
	/// throws.
	/// </summary>
	AuditOperation DoBeginAuditUpdate(TDocument? before, TDocument after)
	{
		if (!IsAuditingEnabled)
			return AuditOperation.None;

		if (before == null)
			throw new ArgumentNullException(nameof(before));

		return BeginAuditUpdate(before, after);
	}

	protected virtual AuditOperation BeginAuditRemove(TDocument document)
	{
		// Override when implementing an audited entity
		throw new NotImplementedException("Entity type is audited but no update event is configured.");
	}

	AuditOperation DoBeginAuditRemove(TDocument document)
	{
		if (!IsAuditingEnabled)
			return AuditOperation.None;

		return BeginAuditRemove(document);
	}

	/// <summary>
	/// The On* hooks run only after the store succeeded and the audit completed; an exception from
	/// the store skips them.
	/// </summary>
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
		var modelItems = items.Select(ToEntity).ToArray();

		return Json(modelItems);
	}

	protected virtual IEnumerable<TDocument> Items()
	{
		return DocumentSession.LoadAll<TDocument>();
	}

	protected IActionResult CreateEntity()
	{
		var entity = ReadBody<TEntity>();
		var document = ToNewDocument(entity);

		// Keeps any Id that the mapping set; otherwise it takes a fresh one from the session.
		document.Id ??= DocumentSession.NewId<TDocument>();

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

		var modelEntity = ToEntity(document);

		// Returns 201 Created with Location taken from the entity's Self link, which ToEntity
		// adds.
		return Json(modelEntity)
			.SetStatusCode(HttpStatusCode.Created)
			.SetHeader(HeaderNames.Location, modelEntity.Links["Self"].GetUri());
	}

	protected IActionResult GetSingleEntity(string id)
	{
		if (!LoadSingle(id, out var document))
			return NotFound();

		var entity = ToEntity(document);
		return Json(entity);
	}

	/// <summary>
	/// Blank ids throw ArgumentException, and ids with the wrong prefix throw BadRequestException
	/// with status 404 before any load is tried.
	/// </summary>
	protected virtual bool LoadSingle(string id, [NotNullWhen(true)] out TDocument? document)
	{
		ValidateId(id, "load");

		return DocumentSession.TryLoad(id, out document);
	}

	protected IActionResult UpdateEntity(string id)
	{
		ValidateId(id, "update");

		// A missing document returns 404 before the body is read.
		if (!DocumentSession.TryLoad<TDocument>(id, out var existingDocument))
			return new NotFoundResult();

		var entity = ReadBody<TEntity>();

		// The body's Id must equal the stored one, so a body with no Id is rejected too.
		if (entity.Id != existingDocument.Id)
		{
			// Not a valid request; can't change the id via this mechanism and it doesn't match what's been supplied.
			// Might be probing.
			AuditOperation.Record(AuditLog, CurrentPrincipal, "Integrity", "ApiMisuse", "Potential probing; request by {Principal} to update {EntityType} with mismatched id", CurrentPrincipal, typeof(TDocument).Name);
			return BadRequest($"The `Id` of the posted entity does not match the resource.");
		}

		// The snapshot is taken before mapping, and mapping happens before the audit begins, so
		// BeginAuditUpdate sees both versions.
		var before = PrepareAuditBefore(existingDocument);

		ToExistingDocument(entity, existingDocument);

		using var audit = DoBeginAuditUpdate(before, existingDocument);

		try
		{
			DocumentSession.Store(existingDocument);
		}
		catch (Exception ex)
		{
			audit.Fail(ex, $"{AuditEntityName} update failed");
			throw;
		}

		audit.Complete($"{AuditEntityName} updated");

		OnUpdated(existingDocument);

		var updatedEntity = ToEntity(existingDocument);
		return Json(updatedEntity);
	}

	protected IActionResult RemoveEntity(string id)
	{
		ValidateId(id, "remove");

		if (!DocumentSession.TryLoad<TDocument>(id, out var document))
			return NotFound();

		// Runs before the deletion policies, so it still runs when a policy then refuses.
		OnRemoving(document);

		var undeleteable = new List<Action>();

		// Every registered policy is consulted. The first refusal returns 400 with its reason and
		// nothing is removed; callbacks from the approving policies are collected.
		foreach (var deletionPolicy in ComponentContext.Resolve<IEnumerable<IDeletionPolicy<TDocument>>>())
			if (!deletionPolicy.CanDelete(document, out var reason, out var undelete))
				return BadRequest(reason!);
			else if (undelete != null)
				undeleteable.Add(undelete);

		using var audit = DoBeginAuditRemove(document);

		try
		{
			// Collected callbacks run inside the try, so their failures are audited as a failed
			// removal and the document stays.
			foreach (var undelete in undeleteable)
				undelete();

			DocumentSession.Remove<TDocument>(id);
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
	/// Both checks run before any session access, so a malformed id never reaches the store.
	/// </summary>
	void ValidateId(string id, string action)
	{
		if (string.IsNullOrWhiteSpace(id))
			throw new ArgumentException("An id is required.");

		var prefix = MetastoreDocument.GetIdPrefix<TDocument>();

		if (!id.StartsWith(prefix, StringComparison.Ordinal))
		{
			// It might be that the user has, e.g., `plans-X` instead of `subscriptions-X` after
			// an entity rename. For now, we consider this not-found.
			AuditOperation.Record(AuditLog, CurrentPrincipal, "Integrity", "ApiMisuse", "Attempt by user {CurrentPrincipal} to {Action} {RequestedId} as a/an {EntityType}", CurrentPrincipal, action, id, typeof(TDocument).Name);
			throw new BadRequestException($"The resource `{id}` was not found on this server.", HttpStatusCode.NotFound);
		}
	}

	protected IActionResult GetTemplateEntity()
	{
		var entity = MakeTemplate();
		// A template also advertises where to POST it: the collection root.
		entity.Links.Add("Create", Qualify("/"));

		return Json(entity);
	}

	protected virtual TEntity MakeTemplate()
	{
		return new TEntity();
	}

	protected virtual TEntity ToEntity(TDocument document)
	{
		var entity = new TEntity
		{
			Id = document.Id
		};
		// The Self link is made literal with the document's id, so clients need not expand "{id}".
		entity.Links.Add("Self", Qualify("/{id}", new { id = document.Id }));
		entity.Links.Add("Group", Qualify("/resources"));

		return entity;
	}

	protected virtual TDocument ToNewDocument(TEntity entity)
	{
		// New documents need a public parameterless constructor and then go through the same
		// mapping as updates.
		var document = Activator.CreateInstance<TDocument>();
		ToExistingDocument(entity, document);
		return document;
	}

	protected virtual void ToExistingDocument(TEntity entity, TDocument document)
	{
		// Optional: override to control customization.
	}
}
