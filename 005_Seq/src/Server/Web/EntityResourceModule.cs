/*
 * Generic base for REST modules that expose one stored document type as one API entity type.
 * ResourceModule routes the collection and item requests to the overrides here. Each override
 * reads or writes through DocumentSession and converts with ToEntity, ToNewDocument and
 * ToExistingDocument, which subclasses override to carry their own fields. Single-item requests
 * load through LoadSingle, which rejects ids without the document type's prefix. The On* hooks run
 * around each write, and deletion first asks every registered deletion policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Nancy;
using Seq.Api;
using Seq.Api.Model;
using Seq.Server.Config;
using Seq.Server.Data;
using Seq.Server.Features.Security;
using Seq.Server.Util;
using Serilog;

namespace Seq.Server.Web
{
    abstract class EntityResourceModule<TEntity, TDocument> : ResourceModule
        where TEntity : Entity, new()
        where TDocument : Document
    {
        /// <summary>
        /// Remove resolves its deletion policies from this property, so it must be set before a
        /// DELETE is handled.
        /// </summary>
        public IComponentContext ComponentContext { get; set; }

        protected ILogger Log { get; }

        protected EntityResourceModule() : this(CollectionName<TEntity>())
        {
        }

        protected EntityResourceModule(string collectionName) : base(collectionName)
        {
            Log = Serilog.Log.ForContext(GetType());
        }

        static string CollectionName<T>()
        {
            // Removes every "Entity" in the type name, lowercases the rest, then pluralizes it.
            // For example, "SignalEntity" becomes "signal" before Language.Pluralize is applied.
            return Language.Pluralize(typeof(T).Name.Replace("Entity", "").ToLowerInvariant());
        }

        /// <summary>
        /// Builds a link into another entity's collection by swapping this module's collection name
        /// for that entity's, so links can point across modules.
        /// </summary>
        protected Link QualifyFor<TModuleEntity>(string relative, object parameters)
        {
            return new Link(PathOf<TModuleEntity>() + relative, parameters);
        }

        protected Link QualifyFor<TModuleEntity>(string relative, bool isLiteral = true)
        {
            return new Link(PathOf<TModuleEntity>() + relative, isLiteral);
        }

        string PathOf<TModuleEntity>()
        {
            return PathOf(CollectionName<TModuleEntity>());
        }

        /// <summary>
        /// The four hooks do nothing by default. OnCreated and OnUpdated run after the store,
        /// OnRemoving before the deletion policies, and OnRemoved after removal.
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

        protected override Response GetMany()
        {
            // Every document from Items is converted with the virtual ToEntity, so subclass fields
            // appear in the list.
            var entities = Items().Select(ToEntity);
            return Json(entities.ToArray());
        }

        /// <summary>
        /// The default returns every stored document of this type. Overrides can narrow it.
        /// </summary>
        protected virtual IEnumerable<TDocument> Items()
        {
            return DocumentSession.Enumerate<TDocument>()
                .Select(d => d.Value);
        }

        protected override Response Create()
        {
            var entity = ReadBody<TEntity>();
            var document = ToNewDocument(entity);
            // An Id is generated only when the mapping produced none, so an Id set by
            // ToNewDocument is kept.
            if (document.Id == null)
                document.Id = DocumentSession.NewId<TDocument>();

            DocumentSession.Store(document.Id, document);

            Log.Information("Created {DocumentId}", document.Id);
            OnCreated(document);

            var created = ToEntity(document);
            // The Location header is the Self link that ToEntity adds, built from the module path
            // plus "/" and the new id.
            return Json(created)
                .WithStatusCode(HttpStatusCode.Created)
                .WithHeader("Location", created.Links.GetUri("Self"));
        }

        protected override Response GetSingle(string id)
        {
            TDocument document;
            if (!LoadSingle(id, out document))
                return NotFound();

            var entity = ToEntity(document);
            return Json(entity);
        }

        protected virtual bool LoadSingle(string id, out TDocument document)
        {
            // Blank ids throw. The id must start with the document type name lowercased plus "-":
            // for a document type named "Signal" the id must begin with "signal-". A mismatch is
            // logged and thrown as a 404, so it looks the same as a missing resource. Otherwise
            // the result is TryLoad's.
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An id is required.");

            var expectedPrefix = typeof(TDocument).Name.ToLowerInvariant() + "-";
            if (!id.StartsWith(expectedPrefix))
            {
                Log.Warning("Attempt by user {CurrentPrincipal} to load {RequestedId} as a/an {EntityType}",
                    CurrentPrincipal, id, typeof(TDocument).Name);
                throw new BadRequestException($"The resource `{id}` was not found on this server.", HttpStatusCode.NotFound);
            }

            return DocumentSession.TryLoad(id, out document);
        }

        protected override Response Update(string id)
        {
            TDocument document;
            // Like GetSingle, update and delete load through LoadSingle, with its prefix check.
            if (!LoadSingle(id, out document))
                return new NotFoundResponse();

            var entity = ReadBody<TEntity>();

            // The body's Id must equal the stored id exactly. A missing or different Id gives 400
            // before anything is changed.
            if (entity.Id != document.Id)
                return BadRequest("The Id of the posted entity does not match the resource.");

            // The loaded document is changed in place and then stored back under the same id.
            ToExistingDocument(entity, document);

            DocumentSession.Store(document.Id, document);

            Log.Information("Updated {DocumentId}", document.Id);
            OnUpdated(document);

            var updated = ToEntity(document);
            return Json(updated);
        }

        protected override Response Remove(string id)
        {
            TDocument document;

            if (!LoadSingle(id, out document))
                return NotFound();

            // OnRemoving runs even if a policy below then refuses the deletion.
            OnRemoving(document);

            // Runs in two passes. First, every policy is asked and its side effect is only
            // collected, and the first refusal returns 400 with that policy's message before any
            // side effect runs. Once all policies agree, the side effects run in policy order. If
            // one throws, the document is not removed.
            var thunks = new List<Action>();
            foreach (var p in ComponentContext.Resolve<IEnumerable<IDeletionPolicy<TDocument>>>())
            {
                Action sideEffect;
                string ex;
                if (!p.CanDelete(document, out ex, out sideEffect)) return BadRequest(ex);
                if (sideEffect != null) thunks.Add(sideEffect);
            }

            foreach (var thunk in thunks)
            {
                thunk();
            }

            DocumentSession.Remove(id);

            Log.Information("Removed {DocumentId}", document.Id);
            OnRemoved(document);

            return HttpStatusCode.OK;
        }

        protected override Response GetTemplate()
        {
            var template = MakeTemplate();
            // The template links to the collection root, where POST creates the item.
            template.Links.Add("Create", Qualify("/", true));
            return Json(template);
        }

        protected virtual TEntity MakeTemplate()
        {
            return new TEntity();
        }

        protected virtual TEntity ToEntity(TDocument document)
        {
            // The base mapping copies only Id. It adds a Self link from the "/{id}" template
            // filled with the id, and a Group link to this collection's /resources.
            var entity = new TEntity
            {
                Id = document.Id
            };

            entity.Links.Add("Self", Qualify("/{id}", new
            {
                id = document.Id
            }));

            entity.Links.Add("Group", Qualify("/resources", true));
            return entity;
        }

        protected virtual TDocument ToNewDocument(TEntity entity)
        {
            // TDocument needs a public parameterless constructor here. The entity's fields are
            // then copied in by ToExistingDocument.
            var document = Activator.CreateInstance<TDocument>();
            ToExistingDocument(entity, document);
            return document;
        }

        /// <summary>
        /// The base copies nothing, so a subclass has to override this for any entity field to
        /// reach the stored document.
        /// </summary>
        protected virtual void ToExistingDocument(TEntity entity, TDocument document)
        {
        }
    }
}
