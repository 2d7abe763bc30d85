using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;
using SolviLix.Platform.Base.Types.Configuration;
using SolviLix.Platform.SF.ActorsBase.Actors;

namespace SolviLix.Platform.SF.Services
{
    /// <summary>
    /// Runs one scheduled service: its job script on each reminder.
    /// </summary>
    [StatePersistence(StatePersistence.Persisted)]
    public class ScheduledServiceActor : PlatformBusServiceActorBase
    {
        /// <summary>
        /// All job behaviour comes from the base class. Persisted state is kept by Service Fabric
        /// across restarts and failover of the actor's replica.
        /// </summary>
        public ScheduledServiceActor(ActorService actorService, ActorId actorId, IBusnessServiceActorConfiguration actorConfig)
            : base(actorService, actorId, actorConfig)
        {
        }
    }
}
