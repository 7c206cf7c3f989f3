/*
 * Serves the workspaces HTTP resource by adding ownership, protection and content rules to the
 * generic entity controller through its overridable hooks. Reads go through LoadSingle and Items,
 * which hide other users' personal workspaces by comparing OwnerId case-insensitively with the
 * caller's OnBehalfOfUserId. Writes arrive as WorkspaceEntity. ToNewDocument validates one, builds
 * a Workspace and hands it to ToExistingDocument. ToExistingDocument applies permission,
 * ownership, version and title checks before copying fields. Content id lists are trimmed,
 * deduplicated and pruned of ids that don't load, and a shared workspace must not reference
 * personal signals, queries, dashboards or metrics views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Workspaces;
using Seq.Data;
using Seq.Data.Dashboarding;
using Seq.Data.Metrics;
using Seq.Data.Queries;
using Seq.Data.Security;
using Seq.Data.Users;
using Seq.Data.Workspaces;
using Seq.Data.Signals;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/workspaces")]
sealed class WorkspacesController : EntityResourceController<WorkspaceEntity, Workspace>
{
    /// <summary>
    /// Replaces the base Item and Items link templates so that clients see the optional version
    /// parameter on single items and the ownerId/shared filters on the collection.
    /// </summary>
    protected override ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();

        group.Links.Remove("Items");
        group.Links.Remove("Item");
        group.Links.Add("Item", Qualify("/{id}{?version}"));

        // We're also going to enforce the use of the `shared` or `ownerId` parameters for access, so it's
        // important for this to be part of the templated-URL convention.
        group.Links.Add("Items", Qualify("/{?ownerId,shared}"));
            
        return group;
    }

    [HttpGet, Route("")]
    [Demand(Permission.Read, Verify = "Users can only read shared workspaces, and those that they own.")]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpPost, Route("")]
    [Demand(Permission.Write, Verify = "Users can only create shared workspaces or personally owned ones. The additional `Project` permission is required to create protected workspaces.")]
    public async Task<IActionResult> Create()
    {
        return await CreateEntityAsync();
    }

    [HttpGet, Route("{id}")]
    [Demand(Permission.Read, Verify = "Users can only read shared workspaces, and those that they own.")]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpPut, Route("{id}")]
    [Demand(Permission.Write, Verify = "Users can only update shared workspaces and those that they own. The additional `Project` permission is required to update protected workspaces.")]
    public async Task<IActionResult> Update(string id)
    {
        return await UpdateEntityAsync(id);
    }

    [HttpDelete, Route("{id}")]
    [Demand(Permission.Write, Verify = "Users can only remove shared workspaces and those that they own. The additional `Project` permission is required to remove protected workspaces.")]
    public IActionResult Remove(string id)
    {
        return RemoveEntity(id);
    }

    [HttpGet, Route("template")]
    [Demand(Permission.Write)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    [HttpGet, Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    /// <summary>
    /// Returns false only when the base load fails. A loaded workspace owned by anyone other than
    /// the caller raises a 403, while a shared workspace with a null OwnerId passes.
    /// </summary>
    protected override bool LoadSingle(string id, out Workspace document)
    {
        // Normally we'd let EntityResourceController do the loading, but we've got extra constraints.
        if (!base.LoadSingle(id, out document))
            return false;

        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal workspaces are available.", HttpStatusCode.Forbidden);

        return true;
    }
        
    /// <summary>
    /// Builds the collection from the ownerId and shared query values. A request with neither a
    /// non-empty ownerId nor a true shared value is a 400, and a given ownerId must be the caller's
    /// own id. The result is the union of that owner's workspaces and the shared ones: for example,
    /// ?ownerId=x&amp;shared=true, where x is the caller, returns both sets.
    /// </summary>
    protected override IEnumerable<Workspace> Items()
    {
        var ownerId = Request.Query["ownerId"];
        var shared = DefaultedBoolQuery("shared");

        if (string.IsNullOrEmpty(ownerId) && !shared)
            throw new BadRequestException("Only shared or personal workspaces can be requested.", HttpStatusCode.BadRequest);
            
        var includeOwner = !string.IsNullOrEmpty(ownerId);
        // This fails when the owner id is not shaped as a user id, so asking for one is an error
        // rather than an empty result.
        if (includeOwner)
        {
            RequireId<User>(ownerId!);
            // The comparison ignores case, so an ownerId that differs from the caller's id only in
            // letter case is accepted.
            if (!((string)ownerId!).Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
                throw new BadRequestException("Only shared or personal workspaces can be requested.", HttpStatusCode.Forbidden);
        }

        // The captured ownerId is also compared case-insensitively, so the casing of a stored
        // OwnerId doesn't hide the caller's own workspaces.
        return base.Items().Where(w => (includeOwner && ((string)ownerId!).Equals(w.OwnerId, StringComparison.OrdinalIgnoreCase)) ||
                                       (shared && w.OwnerId == null));
    }

    /// <summary>
    /// The protection check runs first, so a caller without Project who removes another user's
    /// protected personal workspace gets the protection message rather than the ownership one.
    /// </summary>
    protected override void OnRemoving(Workspace document)
    {
        if (document.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can remove protected workspaces.",
                HttpStatusCode.Forbidden);

        // The `OnBehalfOfUserId` is provided with a personal API token; if it's used, the caller must be the owner of the workspace.
        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal workspaces can be removed.", HttpStatusCode.Forbidden);
    }

    /// <summary>
    /// A principal that isn't a User leaves OwnerId null, which makes the template a shared
    /// workspace; a User principal's id makes it personal.
    /// </summary>
    protected override WorkspaceEntity MakeTemplate()
    {
        var template = base.MakeTemplate();
        template.Title = "New Workspace";
        template.OwnerId = (CurrentPrincipal as User)?.Id;
        return template;
    }

    /// <summary>
    /// ToList gives the entity its own content lists rather than the document's instances. The Self
    /// link embeds the current version, so a later request to that link carries the version that
    /// ToExistingDocument compares.
    /// </summary>
    protected override WorkspaceEntity ToEntity(Workspace document)
    {
        var entity = base.ToEntity(document);
        entity.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });
        entity.Title = document.Title;
        entity.Description = document.Description;
        entity.OwnerId = document.OwnerId;
        entity.IsProtected = document.IsProtected;
        entity.Content = new WorkspaceContentPart
        {
            SignalIds = document.SignalIds.ToList(),
            QueryIds = document.QueryIds.ToList(),
            DashboardIds = document.DashboardIds.ToList(),
            ViewIds = document.ViewIds.ToList()
        };
        entity.DefaultSignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.DefaultSignalExpression);
        return entity;
    }

    /// <summary>
    /// Checks ownership, protection and title up front, then builds the Workspace with OwnerId
    /// already set before ToExistingDocument applies the remaining fields. Without that assignment,
    /// the shared-to-personal check there would see a null stored OwnerId and reject every new
    /// personal workspace.
    /// </summary>
    protected override Workspace ToNewDocument(WorkspaceEntity entity)
    {
        if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal workspaces can be created.", HttpStatusCode.Forbidden);

        if (entity.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can create protected workspaces.", HttpStatusCode.Forbidden);

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A workspace title is required.", HttpStatusCode.BadRequest);

        var document = new Workspace(entity.Title)
        {
            OwnerId = entity.OwnerId
        };
        ToExistingDocument(entity, document);
        return document;
    }

    protected override void ToExistingDocument(WorkspaceEntity entity, Workspace document)
    {
        // Without Project, both the requested and the stored IsProtected must be false, so such a
        // caller can neither protect a workspace nor edit one that is already protected.
        if (!CurrentPrincipalHasPermission(Permission.Project))
        {
            if (entity.IsProtected)
                throw new BadRequestException("Only users with the `Project` permission (Project Owner, Organization Owner, or Administrator roles) can update protected workspaces.", HttpStatusCode.Forbidden);

            if (document.IsProtected)
                throw new BadRequestException("The workspace is protected and can be updated by administrators only.", HttpStatusCode.Forbidden);
        }

        // The `OnBehalfOfUserId` is provided with a personal API token; if it's used, the caller must be the owner of the workspace.
        if ((entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)) ||
            (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new BadRequestException("Only shared or personal workspaces can be edited.", HttpStatusCode.Forbidden);
        }

        // Only the shared-to-personal direction is refused. An owner may clear OwnerId to share a
        // personal workspace, because the ownership check above passes when entity.OwnerId is null
        // and the stored OwnerId is the caller's.
        if (entity.OwnerId != null && document.OwnerId == null)
            throw new BadRequestException("Shared workspaces cannot be converted into personal workspaces. If this is necessary, create a personal clone of the workspace and remove the shared copy.", HttpStatusCode.BadRequest);

        // The value returned by Normalize is the one stored on the document, and a non-null value
        // must pass RequireId as a user id.
        var ownerId = Normalize(entity.OwnerId);
        if (ownerId != null)
            RequireId<User>(ownerId);

        // Optimistic concurrency: a parsable version must equal the stored one, so ?version=3
        // against a document at version 4 gives a 409. A missing or non-numeric version skips the
        // check.
        var versionParam = Request.Query["version"];
        if (!string.IsNullOrWhiteSpace(versionParam) &&
            int.TryParse(versionParam, out var version) &&
            version != document.Version)
        {
            throw new BadRequestException("The workspace was edited by another user. Please undo and re-apply your changes.", HttpStatusCode.Conflict);
        }

        // The title is checked here as well, so the rule holds whenever this method applies an
        // entity and not only on creation.
        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A workspace title is required.", HttpStatusCode.BadRequest);

        document.Title = entity.Title;
        document.Description = entity.Description;
        document.OwnerId = ownerId;
        document.IsProtected = entity.IsProtected;
        // Each list is rebuilt by NormalizeContent, so ids that don't load as the named document
        // type are silently dropped rather than rejected.
        document.SignalIds = NormalizeContent<Signal>(entity.Content?.SignalIds);
        document.QueryIds = NormalizeContent<Query>(entity.Content?.QueryIds);
        document.DashboardIds = NormalizeContent<Dashboard>(entity.Content?.DashboardIds);
        document.ViewIds = NormalizeContent<View>(entity.Content?.ViewIds);
        document.DefaultSignalExpression = SignalsController.MapToSignalExpressionOrNull(entity.DefaultSignalExpression);

        // Shared workspaces are read by many users; until we implement more controls on how workspaces are routed,
        // they can only contain shared content.
        if (document.IsShared())
        {
            // The signals referenced by the default signal expression are checked as well; a null
            // expression counts as referencing none.
            RequireNotPersonal<Signal>("default signal", document.DefaultSignalExpression?.ReferencedSignalIds ?? Array.Empty<string>());
            RequireNotPersonal<Signal>("signal", document.SignalIds);
            RequireNotPersonal<Dashboard>("dashboard", document.DashboardIds);
            RequireNotPersonal<Query>("query", document.QueryIds);
            RequireNotPersonal<View>("metrics view", document.ViewIds);
        }
    }

    /// <summary>
    /// Ids that fail to load are skipped. The first id that loads and is personal aborts with a 400
    /// naming its type and title.
    /// </summary>
    void RequireNotPersonal<TDocument>(string type, IEnumerable<string> referencedIds) where TDocument : class, ISharableDocument, ITitledDocument
    {
        foreach (var referenceId in referencedIds)
        {
            if (DocumentSession.TryLoad<TDocument>(referenceId, out var referenceDocument) &&
                referenceDocument.IsPersonal())
            {
                throw new BadRequestException($"The {type} `{referenceDocument.Title}` is personal, and cannot appear in a shared workspace.", HttpStatusCode.BadRequest);
            }
        }
    }

    /// <summary>
    /// A null list yields an empty list. Otherwise each id is trimmed, blank ids and those that
    /// don't load as TDocument are removed, and exact duplicates are collapsed: for example, [" a
    /// ", "a", null, ""] becomes ["a"] when a loads.
    /// </summary>
    List<string> NormalizeContent<TDocument>(List<string>? contentDocumentIds) where TDocument : class
    {
        if (contentDocumentIds == null)
            return new List<string>();

        return contentDocumentIds
            .Select(id => (id ?? "").Trim())
            .Where(id => id != "" && DocumentSession.TryLoad<TDocument>(id, out _))
            .Distinct()
            .ToList();
    }
}
