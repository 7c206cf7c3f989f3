/*
 * Exposes workspaces over api/workspaces through the generic entity resource base, overriding its
 * hooks to enforce visibility and edit rules. A workspace with a null OwnerId is shared. Otherwise
 * its owner must equal the caller's OnBehalfOfUserId, compared case-insensitively, or loading,
 * listing, updating and removing it fails with 403. Create goes through ToNewDocument, which
 * checks the request and then calls ToExistingDocument, so create and update share the version
 * check, content normalization and personal-reference checks. Protected workspaces also need the
 * Project permission to create, change or remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Workspaces;
using Seq.Data;
using Seq.Data.Dashboarding;
using Seq.Data.Security;
using Seq.Data.SqlQueries;
using Seq.Data.Users;
using Seq.Data.Workspaces;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api;

[Route("api/workspaces")]
sealed class WorkspacesController : EntityResourceController<WorkspaceEntity, Workspace>
{
    protected override ResourceGroup DescribeResourceGroup()
    {
        // The base Item and Items links are removed and re-added so that clients get templates
        // carrying the version and the ownerId/shared query parameters.
        var rg = base.DescribeResourceGroup();
        rg.Links.Remove("Items");
        rg.Links.Remove("Item");
        rg.Links.Add("Item", Qualify("/{id}{?version}"));
        rg.Links.Add("Items", Qualify("/{?ownerId,shared}"));
        return rg;
    }

    [HttpGet, Route(""), Demand(Permission.Read, Verify = "Users can only read shared workspaces, and those that they own.")]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpPost, Route(""), Demand(Permission.Write, Verify = "Users can only create shared workspaces or personally owned ones. The additional `Project` permission is required to create protected workspaces.")]
    public IActionResult Create()
    {
        return CreateEntity();
    }

    [HttpGet, Route("{id}"), Demand(Permission.Read, Verify = "Users can only read shared workspaces, and those that they own.")]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpPut, Route("{id}"), Demand(Permission.Write, Verify = "Users can only update shared workspaces and those that they own. The additional `Project` permission is required to update protected workspaces.")]
    public IActionResult Update(string id)
    {
        return UpdateEntity(id);
    }

    [HttpDelete, Route("{id}"), Demand(Permission.Write, Verify = "Users can only remove shared workspaces and those that they own. The additional `Project` permission is required to remove protected workspaces.")]
    public IActionResult Remove(string id)
    {
        return RemoveEntity(id);
    }

    [HttpGet, Route("template"), Demand(Permission.Write)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    [HttpGet, Route("resources"), Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    protected override bool LoadSingle(string id, out Workspace document)
    {
        if (!base.LoadSingle(id, out document))
            return false;

        // Loading another user's personal workspace is refused with 403 even though the document
        // exists. Shared workspaces and the caller's own load normally.
        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal workspaces are available.", HttpStatusCode.Forbidden);

        return true;
    }

    protected override IEnumerable<Workspace> Items()
    {
        var ownerId = Request.Query["ownerId"];
        // The shared parameter is read through DefaultedBoolQuery, so a request without it does
        // not ask for shared workspaces.
        var shared = DefaultedBoolQuery("shared");

        // A listing must name an owner, ask for shared workspaces, or both. Otherwise the request
        // fails with 400 rather than returning every workspace.
        if (string.IsNullOrEmpty(ownerId) && !shared)
            throw new BadRequestException("Only shared or personal workspaces can be requested.", HttpStatusCode.BadRequest);

        var includeOwner = !string.IsNullOrEmpty(ownerId);
        // The owner id must refer to an existing user before it is compared with the caller.
        if (includeOwner)
            RequireId<User>(ownerId!);

        // Asking for a different user's workspaces gives 403. The comparison ignores case, so
        // "User-1" matches "user-1".
        if (includeOwner && !((string)ownerId)!.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal workspaces can be requested.", HttpStatusCode.Forbidden);

        // An item is returned if it matches the requested owner or, when shared is set, has no
        // owner. So ownerId=user-1&shared=true returns user-1's personal workspaces together with
        // all shared ones.
        return base.Items().Where(w => includeOwner && ((string)ownerId)!.Equals(w.OwnerId, StringComparison.OrdinalIgnoreCase) ||
                                       shared && w.OwnerId == null);
    }

    protected override void OnRemoving(Workspace document)
    {
        // Removal repeats the protection and ownership rules used for updates, with protection
        // checked first.
        if (document.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only administrators and project owners can remove protected workspaces.", HttpStatusCode.Forbidden);

        if (document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal workspaces can be removed.", HttpStatusCode.Forbidden);
    }

    protected override WorkspaceEntity MakeTemplate()
    {
        var tpl = base.MakeTemplate();
        tpl.Title = "New Workspace";
        // Only a principal that is a User gets itself as the template's owner. Any other principal
        // gets a template with a null owner, which makes it shared.
        tpl.OwnerId = (CurrentPrincipal as User)?.Id;
        return tpl;
    }

    protected override WorkspaceEntity ToEntity(Workspace document)
    {
        var resource = base.ToEntity(document);
        // The Self link embeds the current version, so a client that PUTs back to it sends the
        // version that ToExistingDocument checks for conflicts.
        resource.Links["Self"] = Qualify("/{id}{?version}", new { id = document.Id, version = document.Version });
        resource.Title = document.Title;
        resource.Description = document.Description;
        resource.OwnerId = document.OwnerId;
        resource.IsProtected = document.IsProtected;
        // The id lists are copied with ToList, so the resource does not hold the document's own
        // lists.
        resource.Content = new WorkspaceContentPart
        {
            SignalIds = document.SignalIds.ToList(),
            QueryIds = document.QueryIds.ToList(),
            DashboardIds = document.DashboardIds.ToList(),
        };

        resource.DefaultSignalExpression = SignalsController.MapToSignalExpressionPartOrNull(document.DefaultSignalExpression);
        
        return resource;
    }

    protected override Workspace ToNewDocument(WorkspaceEntity entity)
    {
        // The ownership and protection checks here run before the document is built.
        // ToExistingDocument repeats them against the new document.
        if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
            throw new BadRequestException("Only shared or personal workspaces can be created.", HttpStatusCode.Forbidden);

        if (entity.IsProtected && !CurrentPrincipalHasPermission(Permission.Project))
            throw new BadRequestException("Only administrators and project owners can create protected workspaces.", HttpStatusCode.Forbidden);

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A workspace title is required.", HttpStatusCode.BadRequest);

        // The title and owner are set here because the constructor needs the title. Every other
        // field is filled by ToExistingDocument.
        var document = new Workspace(entity.Title!) { OwnerId = entity.OwnerId };
        ToExistingDocument(entity, document);
        return document;
    }

    protected override void ToExistingDocument(WorkspaceEntity entity, Workspace document)
    {
        // Without the Project permission, a caller can neither set the protected flag nor change a
        // workspace that is already protected, even to clear the flag.
        if (!CurrentPrincipalHasPermission(Permission.Project))
        {
            if (entity.IsProtected)
                throw new BadRequestException("Only administrators and project owners can update protected workspaces.", HttpStatusCode.Forbidden);
            if (document.IsProtected)
                throw new BadRequestException("The workspace is protected and can be updated by administrators only.", HttpStatusCode.Forbidden);
        }

        // Both the requested owner and the current owner must be null or the caller, so a
        // workspace cannot be moved to another user or edited out of someone else's ownership.
        if (entity.OwnerId != null && !entity.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase) ||
            document.OwnerId != null && !document.OwnerId.Equals(CurrentPrincipal.OnBehalfOfUserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new BadRequestException("Only shared or personal workspaces can be edited.", HttpStatusCode.Forbidden);
        }

        // A personal workspace may become shared by sending a null owner, but a shared one cannot
        // become personal.
        if (entity.OwnerId != null && document.OwnerId == null)
        {
            throw new BadRequestException(
                "Shared workspaces cannot be converted into personal workspaces. If this is necessary, create a personal clone of the workspace and remove the shared copy.",
                HttpStatusCode.BadRequest);
        }

        // The normalized owner is what gets stored, and a non-null value must name an existing
        // user.
        var normalizedNewOwnerId = Normalize(entity.OwnerId);
        if (normalizedNewOwnerId != null)
            RequireId<User>(normalizedNewOwnerId);

        var versionHeader = Request.Query["version"];
        // The version check only applies when the query value is present and parses as an int. If
        // a client read version 3 and another save has made it 4, sending version=3 gives 409. A
        // missing or non-numeric value skips the check.
        if (!string.IsNullOrWhiteSpace(versionHeader) && int.TryParse(versionHeader, out var version) && version != document.Version)
        {
            throw new BadRequestException(
                "The workspace was edited by another user. Please undo and re-apply your changes.",
                HttpStatusCode.Conflict);
        }

        // The version is only bumped for a document that already has an Id, so the first save does
        // not increment it.
        if (document.Id != null)
            document.Version++;

        if (string.IsNullOrWhiteSpace(entity.Title))
            throw new BadRequestException("A workspace title is required.", HttpStatusCode.BadRequest);

        document.Title = entity.Title;
        document.Description = entity.Description;
        document.OwnerId = normalizedNewOwnerId;

        document.IsProtected = entity.IsProtected;
        // Content ids are trimmed, de-duplicated and filtered to documents that exist, so unknown
        // ids are dropped silently rather than rejected.
        document.SignalIds = NormalizeContent<Data.Signals.Signal>(entity.Content?.SignalIds);
        document.QueryIds = NormalizeContent<SqlQuery>(entity.Content?.QueryIds);
        document.DashboardIds = NormalizeContent<Dashboard>(entity.Content?.DashboardIds);
        
        document.DefaultSignalExpression = SignalsController.MapToSignalExpressionOrNull(entity.DefaultSignalExpression);

        // Shared workspaces may not reference personal signals, dashboards or queries, including
        // signals named in the default signal expression. Personal workspaces skip these checks.
        if (document.IsShared())
        {
            RequireNotPersonal<Data.Signals.Signal>("default signal", document.DefaultSignalExpression?.ReferencedSignalIds ?? Array.Empty<string>());
            RequireNotPersonal<Data.Signals.Signal>("signal", document.SignalIds);
            RequireNotPersonal<Dashboard>("dashboard", document.DashboardIds);
            RequireNotPersonal<SqlQuery>("SQL query", document.QueryIds);
        }
    }

    void RequireNotPersonal<TDocument>(string type, IEnumerable<string> referencedIds) where TDocument : class, ISharableDocument, ITitledDocument
    {
        // Ids that fail to load are skipped here. The first personal document found stops the save
        // with a 400 that names its title.
        foreach (var referencedId in referencedIds)
        {
            if (DocumentSession.TryLoad<TDocument>(referencedId, out var referencedDocument) &&
                referencedDocument.IsPersonal())
            {
                throw new BadRequestException(
                    $"The {type} `{referencedDocument.Title}` is personal, and cannot appear in a shared workspace.",
                    HttpStatusCode.BadRequest);
            }
        }
    }

    List<string> NormalizeContent<TDocument>(List<string>? contentDocumentIds) where TDocument : class
    {
        // A missing content list becomes an empty list, so the stored document never has null id
        // lists.
        if (contentDocumentIds == null)
            return [];

        // Make sure that Ids refer to documents we know about
        return contentDocumentIds.Select(id => (id ?? "").Trim())
            .Where(id => id != "" && DocumentSession.TryLoad<TDocument>(id, out _))
            .Distinct()
            .ToList();
    }
}
