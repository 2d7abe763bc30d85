/*
 * Remoting contract for inspecting and editing an actor's state as named string values, and for
 * reading a description of its actor type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using SolviLix.Platform.Common;

namespace SolviLix.Platform.SF.ActorsBase.Interfaces
{
    public interface IObservableActor : IActor
    {
        Task<List<string>> GetStateKeys();

        Task<string> GetSerializedStateValue(string key);

        Task SaveSerializedStateValue(string key, string val);

        Task<ActorDefinition> GetActorDefinition();

    }
}
