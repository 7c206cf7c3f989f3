/*
 * Lists and cancels the worker pool's running tasks; only the public resource description needs
 * less than System permission. Entities are built anew on each request from the pool's running
 * workers. Their ids come from the worker Guid, and the same conversion is used both to build
 * entities and to find the worker to cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Seq.Api.Model;
using Seq.Api.Model.Tasks;
using Seq.Engine.Workers;
using Seq.Server.Web.Security;
using Serilog;

namespace Seq.Server.Web.Api
{
    [Route("api/runningtasks")]
    sealed class RunningTasksController : ResourceController
    {
        readonly Lazy<WorkerPool> _workerPool;

        public RunningTasksController(Lazy<WorkerPool> workerPool)
            : base("runningtasks")
        {
            _workerPool = workerPool;
        }

        protected override ResourceGroup DescribeResourceGroup()
        {
            var group = base.DescribeResourceGroup();
            group.Links.Remove("Template");
            return group;
        }

        [HttpGet, Route("resources"), Demand(Permission.Public)]
        public IActionResult GetResources()
        {
            return GetResourceDescription();
        }

        [HttpGet, Route(""), Demand(Permission.System)]
        public IActionResult GetMany()
        {
            // Each call takes a new snapshot of the running workers, so a task that has finished
            // no longer appears.
            var entities = GetRunningTasks();
            return Json(entities);
        }

        [HttpGet, Route("{id}"), Demand(Permission.System)]
        public IActionResult GetSingle(string id)
        {
            RequireId("runningtask", id);
            // The id is matched against the snapshot. A task that finished in the meantime gives
            // 404.
            var entity = GetRunningTasks().SingleOrDefault(t => t.Id == id);
            if (entity == null)
                return NotFound();

            return Json(entity);
        }

        [HttpDelete, Route("{id}"), Demand(Permission.System)]
        public IActionResult Remove(string id)
        {
            RequireId("runningtask", id);

            // The worker is found by converting each worker's Guid to an entity id, not by parsing
            // the id from the URL.
            var worker = _workerPool.Value.GetRunningWorkers().SingleOrDefault(t => ToEntityId(t.Id) == id);
            if (worker == null)
                return NotFound();

            try
            {
                // When the worker refuses cancellation the result is 400. When it succeeds the
                // result is 202, because cancellation has only been requested.
                if (!worker.TryCancel())
                    return BadRequest("The task cannot be cancelled.");
            }
            catch (ObjectDisposedException)
            {
                // A disposed worker is treated as a task that has already ended, so the call
                // returns 200 instead of failing.
                Log.Information("Attempted to cancel an already-disposed task");
                return Ok();
            }

            return Accepted();
        }
        
        List<RunningTaskEntity> GetRunningTasks()
        {
            return _workerPool.Value.GetRunningWorkers().Select(w =>
            {
                var id = ToEntityId(w.Id);

                var entity = new RunningTaskEntity();
                entity.Id = id;
                entity.Description = w.Description;
                entity.StartedAtUtc = w.StartedAtUtc;
                entity.CanCancel = w.CanCancel;
                // The Self link fills the {id} template from the anonymous object's id property.
                entity.Links.Add("Self", Qualify("/{id}", new {id}));
                entity.Links.Add("Group", Qualify("/resources"));

                return entity;
            }).ToList();
        }

        /// <summary>
        /// The "n" format writes the Guid as 32 hex digits without hyphens, so Guid
        /// 12345678-1234-1234-1234-123456789abc becomes
        /// runningtask-12345678123412341234123456789abc.
        /// </summary>
        static string ToEntityId(Guid workerId) => $"runningtask-{workerId:n}";
    }
}
