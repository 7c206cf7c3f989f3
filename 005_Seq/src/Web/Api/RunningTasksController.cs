/*
 * Exposes the worker pool's currently running workers as REST resources under api/runningtasks,
 * with listing, single lookup and cancellation requiring System permission while the resource
 * description is public. Workers are read fresh from the pool on every request and mapped to
 * entities whose ids come from ToEntityId. GetSingle and Remove both find a task by comparing
 * against that derived string, so the id format and the matching must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model.Tasks;
using Seq.Data.Security;
using Seq.Engine.Workers;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("api/runningtasks")]
internal sealed class RunningTasksController : ResourceController
{
    readonly Lazy<WorkerPool> _workerPool;

    public RunningTasksController(Lazy<WorkerPool> workerPool) : base("runningtasks")
    {
        _workerPool = workerPool;
    }

    protected override Seq.Api.Model.ResourceGroup DescribeResourceGroup()
    {
        var group = base.DescribeResourceGroup();

        // Running tasks have no Template link.
        group.Links.Remove("Template");

        return group;
    }

    [HttpGet]
    [Route("resources")]
    [Demand(Permission.Public)]
    public IActionResult GetResources()
    {
        return GetResourceDescription();
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.System)]
    public IActionResult GetMany()
    {
        var tasks = GetRunningTasks();
        return Json(tasks);
    }

    [HttpGet]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult GetSingle(string id)
    {
        RequireId("runningtask", id);

        // Builds entities for every running worker and then filters them, so an id matches only in
        // the exact form ToEntityId produces.
        var task = GetRunningTasks().SingleOrDefault(t => t.Id == id);
        if (task == null) return NotFound();

        return Json(task);
    }

    [HttpDelete]
    [Route("{id}")]
    [Demand(Permission.System)]
    public IActionResult Remove(string id)
    {
        RequireId("runningtask", id);

        // Matches on the derived id instead of parsing it back to a Guid, so an id in any other
        // form simply yields NotFound.
        var worker = _workerPool.Value.GetRunningWorkers().SingleOrDefault(t => ToEntityId(t.Id) == id);
        if (worker == null) return NotFound();

        // A worker that refuses cancellation gives 400; otherwise 202 Accepted is returned once
        // TryCancel reports success.
        if (!worker.TryCancel())
            return BadRequest("The task cannot be cancelled.");

        return Accepted();
    }

    List<RunningTaskEntity> GetRunningTasks()
    {
        return _workerPool.Value.GetRunningWorkers().Select(w =>
        {
            var id = ToEntityId(w.Id);
            var entity = new RunningTaskEntity
            {
                Id = id,
                Description = w.Description,
                StartedAtUtc = w.StartedAtUtc,
                CanCancel = w.CanCancel
            };
            entity.Links.Add("Self", Qualify("/{id}", new { id }));
            entity.Links.Add("Group", Qualify("/resources"));
            return entity;
        }).ToList();
    }

    /// <summary>
    /// The "n" format writes the Guid as 32 hex digits without hyphens or braces, after the
    /// "runningtask-" prefix.
    /// </summary>
    static string ToEntityId(Guid workerId) => $"runningtask-{workerId:n}";
}
