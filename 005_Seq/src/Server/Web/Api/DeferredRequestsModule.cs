/*
 * Handles GET requests to api/deferred/{id}. It looks up a stored computation by id in the
 * DeferredResponseQueue, runs it on the WorkerPool, and returns the Response it produced. The
 * computation receives the component container and a cancellation token linked to both the request
 * and the pool. SetNoCache is appended to the after pipeline for every response.
 */
namespace Seq.Server.Web.Api
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Autofac;
    using Flare.Workers;
    using Nancy;
    using Seq.Api.Model.Security;
    using Seq.Server.Util;

    class DeferredRequestsModule : SeqNancyModule
    {
        /// <summary>
        /// These are Lazy, so each dependency is resolved on its first .Value access, not when the
        /// module is constructed.
        /// </summary>
        readonly Lazy<IComponentContext> _container;
        readonly Lazy<DeferredResponseQueue> _deferred;
        readonly Lazy<WorkerPool> _workerPool;

        public DeferredRequestsModule(Lazy<IComponentContext> container, Lazy<DeferredResponseQueue> deferred, Lazy<WorkerPool> workerPool) : base("api/deferred")
        {
            _container = container;
            _deferred = deferred;
            _workerPool = workerPool;

            Get["/{id}", true] = async (p, ct) => await GetDeferred(p.id, ct);

            After.AddItemToEndOfPipeline(SetNoCache);
        }

        private async Task<Response> GetDeferred(string deferredId, CancellationToken ct)
        {
            Func<IComponentContext, CancellationToken, Response> deferred;
            // An id the queue doesn't hold returns NotFound without using the worker pool.
            if (!_deferred.Value.TryGet(deferredId, out deferred))
                return NotFound();

            // This stays null unless the delegate runs and returns a Response, so the check after
            // the await covers both cases.
            Response result = null;
            await _workerPool.Value.Run("Compute deferred result", cancel =>
            {
                // The linked token fires when either the HTTP request is aborted or the pool
                // cancels the work.
                var computeCancel = CancellationTokenSource.CreateLinkedTokenSource(ct, cancel);
                result = deferred(_container.Value, computeCancel.Token);
            }).ConfigureAwait(false);

            if (result == null)
                throw new BadRequestException("Computation timed out or was interrupted.", HttpStatusCode.BadRequest);

            return result;
        }

        protected override bool IsAuthorized()
        {
            // Reading a deferred result requires the read permission; only DELETE requests require
            // an administrator.
            if (Request.Method == "DELETE")
                return CurrentPrincipal.IsAdministrator;

            return CurrentPrincipal.Has(Permission.Read);
        }
    }
}
