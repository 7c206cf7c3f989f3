using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model.Indexes;
using Seq.Data.Security;
using Seq.Data.Storage;
using Seq.Engine.Expressions;
using Seq.Engine.Indexes;
using Seq.Web.Security;

namespace Seq.Web.Api;

/// <summary>
/// Expression indexes are created and removed here; the indexes resource lists them alongside
/// signal and alert indexes.
/// </summary>
[Route("api/expressionindexes")]
class ExpressionIndexesController : EntityResourceController<ExpressionIndexEntity, ExpressionIndex>
{
    public ExpressionIndexesController()
        : base("expressionindexes")
    {
    }

    /// <summary>
    /// Even listing indexes requires the Project permission.
    /// </summary>
    [HttpGet]
    [Route("")]
    [Demand(Permission.Project)]
    public IActionResult GetMany()
    {
        return GetManyEntities();
    }

    [HttpPost]
    [Route("")]
    [Demand(Permission.Project)]
    public Task<IActionResult> Create()
    {
        return CreateEntityAsync();
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.Project)]
    public IActionResult GetSingle(string id)
    {
        return GetSingleEntity(id);
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.Project)]
    public IActionResult Remove(string id)
    {
        return RemoveEntity(id);
    }

    [HttpGet]
    [Route("template")]
    [Demand(Permission.Project)]
    public IActionResult GetTemplate()
    {
        return GetTemplateEntity();
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    protected override ExpressionIndexEntity ToEntity(ExpressionIndex document)
    {
        // The base class fills the fields common to all entities.
        var entity = base.ToEntity(document);
        entity.Expression = document.Expression;
        entity.Description = document.Description!;
        return entity;
    }

    protected override ExpressionIndex ToNewDocument(ExpressionIndexEntity entity)
    {
        // An empty, whitespace or unparseable expression is rejected before any document is built.
        if (string.IsNullOrWhiteSpace(entity.Expression) || !UserExpressionSyntax.IsValidQueryExpression(entity.Expression, out _))
            throw new BadRequestException("A valid index expression is required.", HttpStatusCode.BadRequest);

        // Every index created here uses Hashmap4 with Murmur3 encoding. Callers can't choose
        // either.
        return new ExpressionIndex(entity.Expression, IndexKind.Hashmap4, IndexEncoding.Murmur3)
        {
            Description = Normalize(entity.Description)
        };
    }
}
