/*
 * Asks the garbage-collection manager service to collect an actor. It sends the actor's ID over
 * Service Fabric remoting to the manager partition selected from that same ID.
 */
using System;
using System.Threading.Tasks;

using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Services.Client;

using Microsoft.ServiceFabric.Services.Remoting.Client;

using SolviLix.Platform.SF.ActorsBase.Services;


namespace SolviLix.Platform.SF.ActorsBase.Providers
{
    public class GarbageCollectorProvider
    {
        protected readonly Uri _gcManagerUri;

        public GarbageCollectorProvider(Uri gcManagerUri)
        {
            this._gcManagerUri = gcManagerUri;
        }

        public async Task RequestGarbageCollection(string actorID)
        {
            // GetPartitionKey turns the string actor ID into an Int64, so the service at
            // _gcManagerUri must use Int64 range partitioning for this key to resolve.
            var partitionKey = new ServicePartitionKey(new ActorId(actorID).GetPartitionKey());
            IGarbageCollectionManager serviceManager =
                ServiceProxy.Create<IGarbageCollectionManager>(this._gcManagerUri, partitionKey);
            await serviceManager.RequestGarbageCollectionAsync(actorID);
        }
    }
}
