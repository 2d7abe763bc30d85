/*
 * Lets a caller request an actor's deletion and return at once, while the service's run loop
 * deletes it in the background. Requests pass through an in-memory queue, and a semaphore counts
 * them so the loop sleeps until one arrives. Each request is logged, and each deletion's success
 * or failure is logged without stopping the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Fabric;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Client;
using Microsoft.ServiceFabric.Services.Runtime;
using SolviLix.Platform.SF.ActorsBase;
using SolviLix.Platform.SF.ActorsBase.Services;

namespace SolviLix.Platform.SF.Services
{
    /// <summary>
    /// Deletes the actors of removed services from their actor service, after the requesting call has returned.
    /// </summary>
    public class GCManager : StatefulService, IGarbageCollectionManager
    {
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
        /// <summary>
        /// Counts queued requests: every Enqueue is followed by one Release, so each successful
        /// wait corresponds to one item.
        /// </summary>
        private readonly SemaphoreSlim _requested = new SemaphoreSlim(0);

        public GCManager(StatefulServiceContext context)
            : base(context)
        {
        }

        public Task RequestGarbageCollectionAsync(string actorID)
        {
            _requests.Enqueue(actorID);
            _requested.Release();
            PlatformStatefulServiceEventSource.Current.InfoMessage(Context, new { Message = "Garbage collection requested.", ActorID = actorID });
            return Task.CompletedTask;
        }

        protected override async Task RunAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // Cancellation throws here and ends RunAsync, which is how the loop stops.
                await _requested.WaitAsync(cancellationToken);
                if (!_requests.TryDequeue(out var actorID))
                {
                    continue;
                }

                // A failed deletion is logged and its request dropped, not retried. Cancellation
                // is excluded from the catch so it still ends the loop.
                try
                {
                    var actorId = new ActorId(actorID);
                    // The actor service address is derived from the application name and the actor
                    // ID.
                    var actorServiceUri = Utils.GetServiceUri(Context.CodePackageActivationContext.ApplicationName, actorID);
                    await ActorServiceProxy.Create(actorServiceUri, actorId).DeleteActorAsync(actorId, cancellationToken);
                    PlatformStatefulServiceEventSource.Current.InfoMessage(Context, new { Message = "Actor deleted.", ActorID = actorID });
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    PlatformStatefulServiceEventSource.Current.ErrorMessage(Context, new { Message = "Actor deletion failed.", ActorID = actorID, Exception = ex.GetBaseException().ToString() });
                }
            }
        }
    }
}
