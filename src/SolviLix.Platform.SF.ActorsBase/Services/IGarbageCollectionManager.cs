/*
 * Remoting contract for requesting garbage collection tied to one actor ID.
 */
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Services.Remoting;

namespace SolviLix.Platform.SF.ActorsBase.Services
{
    public interface IGarbageCollectionManager: IService
    {
        Task RequestGarbageCollectionAsync(string actorID);
    }
}
