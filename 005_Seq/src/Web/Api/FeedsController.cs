/*
 * Serves NuGet feed records over HTTP under api/feeds, handing listing, creation, retrieval,
 * update, removal and template requests to the generic entity resource base class, which calls
 * back into the mapping and audit overrides here. Incoming entities are validated and copied onto
 * stored documents, and a newly supplied password is encrypted before it is stored. Creating,
 * updating and removing a feed each begin an audit operation that records the affected document
 * state.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Seq.Api.Model.Feeds;
using Seq.Data.Feeds;
using Seq.Data.Security;
using Seq.Features.Audit;
using Seq.Features.Encryption;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/feeds")]
class FeedsController : EntityResourceController<NuGetFeedEntity, NuGetFeed>
{
    /// <summary>
    /// Held lazily, so the encryption service is only resolved when a request actually supplies a
    /// new password.
    /// </summary>
    readonly Lazy<IPortableEncryption> _encryption;

    public FeedsController(Lazy<IPortableEncryption> encryption) : base("feeds")
    {
        _encryption = encryption;
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.System)]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpPost]
    [Route("")]
    [Demand(Permission.System)]
    public Task<IActionResult> Create()
    {
        return CreateEntityAsync();
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpPut]
    [Route("{id}")]
    [Demand(Permission.System)]
    public Task<IActionResult> Update(string id)
    {
        return UpdateEntityAsync(id);
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult Remove(string id)
    {
        return RemoveEntity(id);
    }

    [HttpGet]
    [Route("template")]
    [Demand(Permission.System)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    /// <summary>
    /// Unlike every other route here, which demands the System permission, the resource description
    /// needs only Public permission.
    /// </summary>
    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    protected override NuGetFeedEntity ToEntity(NuGetFeed document)
    {
        // Only name, location and username are copied onto the base-built entity; this override
        // never copies the stored password.
        var entity = base.ToEntity(document);

        entity.Name = document.Name;
        entity.Location = document.Location;
        entity.Username = document.Username;

        return entity;
    }

    protected override NuGetFeed ToNewDocument(NuGetFeedEntity entity)
    {
        // Checked before construction because the NuGetFeed constructor takes name and location
        // directly; ToExistingDocument then repeats the same checks, which also guard updates.
        if (string.IsNullOrWhiteSpace(entity.Name))
            throw new BadRequestException("A feed name is required.", HttpStatusCode.BadRequest);
        if (string.IsNullOrWhiteSpace(entity.Location))
            throw new BadRequestException("A feed location is required.", HttpStatusCode.BadRequest);

        var document = new NuGetFeed(entity.Name, entity.Location);
        ToExistingDocument(entity, document);
        return document;
    }

    protected override void ToExistingDocument(NuGetFeedEntity entity, NuGetFeed document)
    {
        if (string.IsNullOrWhiteSpace(entity.Name))
            throw new BadRequestException("A feed name is required.", HttpStatusCode.BadRequest);
        if (string.IsNullOrWhiteSpace(entity.Location))
            throw new BadRequestException("A feed location is required.", HttpStatusCode.BadRequest);

        document.Name = entity.Name;
        document.Location = entity.Location;
        document.Username = entity.Username;
        // A non-empty NewPassword replaces the stored password with its encrypted form. An empty
        // one keeps the existing password, unless the username is also empty: with username "" and
        // no new password, Password becomes null; with username "u" and no new password, it stays
        // unchanged.
        if (!string.IsNullOrEmpty(entity.NewPassword))
        {
            document.Password = _encryption.Value.Encrypt(entity.NewPassword);
        }
        else if (string.IsNullOrEmpty(entity.Username))
        {
            document.Password = null;
        }
    }

    /// <summary>
    /// Turns auditing on for this resource, with the three overrides below supplying the
    /// operations.
    /// </summary>
    protected override bool CanAuditEntity => true;

    protected override AuditOperation BeginAuditCreate(NuGetFeed document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "Feed", "Create",
            add =>
            {
                add("Entity", document, true);
            },
            "Creating feed {Name} at {Location} with id {FeedId}", document.Name, document.Location, document.Id);
    }

    protected override AuditOperation BeginAuditUpdate(NuGetFeed before, NuGetFeed after)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "Feed", "Update",
            add =>
            {
                // Both states are recorded, so the audit entry shows what the update changed.
                add("EntityBefore", before, true);
                add("EntityAfter", after, true);
            },
            "Updating feed with id {FeedId}", before.Id);
    }

    protected override AuditOperation BeginAuditRemove(NuGetFeed document)
    {
        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "Feed", "Remove",
            add =>
            {
                add("Entity", document, true);
            },
            "Removing feed {Name} at {Location} with id {FeedId}", document.Name, document.Location, document.Id);
    }
}
