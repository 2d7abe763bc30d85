/*
 * Base actor that exposes its reliable state to outside callers as string values, along with a
 * description of its actor type taken from the actor service's type information. Every value is
 * stored as a serialized string: the protected save helper serializes objects before storing them,
 * and the typed read helper deserializes what the public string read returns, so external tools
 * and derived actors see the same keys and formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;
using Microsoft.ServiceFabric.Data;
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.SF.ActorsBase.Interfaces;

namespace SolviLix.Platform.SF.ActorsBase.Actors
{
    public abstract class ObservableActorBase : Actor, IObservableActor
    {
        public ObservableActorBase(ActorService actorService, ActorId actorId)
            : base(actorService, actorId)
        {

        }

        public Task<ActorDefinition> GetActorDefinition()
        {
            Type[] interfaces = this.GetType().GetInterfaces();

            var definition = new ActorDefinition
            {
                IsRemindable = this.ActorService.ActorTypeInformation.IsRemindable,
                StatePersistence = this.ActorService.ActorTypeInformation.StatePersistence.ToString(),
                ActorServiceName = this.ActorService.ActorTypeInformation.ServiceName,
                ActorInterfaces = this.ActorService.ActorTypeInformation.InterfaceTypes.Select(t => t.FullName).ToList()
            };

            return Task.FromResult(definition);
        }

        /// <summary>
        /// Any failure while reading, including a stored value that is not a string, is swallowed
        /// and returned as null, the same as a missing key.
        /// </summary>
        public async Task<string> GetSerializedStateValue(string key)
        {
            try
            {
                var res = await StateManager.TryGetStateAsync<string>(key);
                return res.HasValue ? res.Value : null;
            }
            catch
            {
                return null;
            }
        }

        public async Task SaveSerializedStateValue(string key, string val)
        {
            await StateManager.SetStateAsync(key, val);
        }

        protected async Task<T> GetDeserializedStateValueAsync<T>(string key)
            where T : class, new()
        {
            var serzd = await GetSerializedStateValue(key);
            // Missing, unreadable or blank values come back as null rather than as a
            // default-constructed T.
            if (string.IsNullOrWhiteSpace(serzd))
                return null;

            var val = serzd.Deserialize<T>();
            return val;
        }

        protected async Task SaveStateValueAsync(string key, object val)
        {
            await StateManager.SetStateAsync(key, val.ToStringContract());
        }

        public async Task<List<string>> GetStateKeys()
        {
            var lst = await StateManager.GetStateNamesAsync();
            // Null if the state manager returns no sequence.
            var result = lst?.ToList();
            return result;
        }
    }
}
