/*
 * Extends the observable actor contract with a call that pushes a new service descriptor to the
 * actor.
 */
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using SolviLix.Platform.Common.Services;

namespace SolviLix.Platform.SF.ActorsBase.Interfaces
{
    public interface IPlatformBusServiceActor : IObservableActor
    {
        Task UpdateService(ServiceDescriptorInfo serviceDescriptor);
    }
}
