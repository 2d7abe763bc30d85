// STAND-IN: Service Fabric Reliable Actors over the in-process local cluster (see Fabric.cs).
// An actor service keeps its actors' state in memory; a proxy call activates the actor and runs one
// call at a time for it, reminders included.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Fabric;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors.Runtime;
using Microsoft.ServiceFabric.Data;
using Microsoft.ServiceFabric.Services.Remoting;
using Microsoft.ServiceFabric.Services.Remoting.Client;
using Microsoft.ServiceFabric.Services.Runtime;
using Newtonsoft.Json;

namespace Microsoft.ServiceFabric.Actors
{
    public enum ActorIdKind { Long = 0, Guid = 1, String = 2 }

    public sealed class ActorId : IEquatable<ActorId>
    {
        private readonly long _longId;
        private readonly Guid _guidId;
        private readonly string _stringId;

        public ActorId(long id) { Kind = ActorIdKind.Long; _longId = id; }

        public ActorId(Guid id) { Kind = ActorIdKind.Guid; _guidId = id; }

        public ActorId(string id)
        {
            Kind = ActorIdKind.String;
            _stringId = id ?? throw new ArgumentNullException(nameof(id));
        }

        public ActorIdKind Kind { get; }

        public long GetLongId() => _longId;

        public Guid GetGuidId() => _guidId;

        public string GetStringId() => _stringId;

        /// <summary>The Int64 key of the partition that holds the actor: a long id itself, else a hash of the id.</summary>
        public long GetPartitionKey()
        {
            switch (Kind)
            {
                case ActorIdKind.Long:
                    return _longId;
                case ActorIdKind.Guid:
                    return BitConverter.ToInt64(_guidId.ToByteArray(), 0);
                default:
                    return BitConverter.ToInt64(MD5.HashData(Encoding.UTF8.GetBytes(_stringId)), 0);
            }
        }

        public bool Equals(ActorId other) => other != null && Kind == other.Kind && ToString() == other.ToString();

        public override bool Equals(object obj) => Equals(obj as ActorId);

        public override int GetHashCode() => HashCode.Combine(Kind, ToString());

        public override string ToString()
        {
            return Kind == ActorIdKind.Long ? _longId.ToString() : Kind == ActorIdKind.Guid ? _guidId.ToString() : _stringId;
        }
    }

    public interface IActor
    {
    }

    public interface IActorService : IService
    {
        Task DeleteActorAsync(ActorId actorId, CancellationToken cancellationToken);
    }
}

namespace Microsoft.ServiceFabric.Actors.Query
{
    public sealed class ActorInformation
    {
        public ActorInformation(ActorId actorId, bool isActive)
        {
            ActorId = actorId;
            IsActive = isActive;
        }

        public ActorId ActorId { get; }
        public bool IsActive { get; }
    }
}

namespace Microsoft.ServiceFabric.Actors.Client
{
    public static class ActorProxy
    {
        public static TActorInterface Create<TActorInterface>(ActorId actorId, Uri serviceUri) where TActorInterface : IActor
        {
            return RemotingProxy.Create<TActorInterface>(async (method, args) =>
            {
                var service = (ActorService)await LocalCluster.ResolveAsync(serviceUri, actorId.GetPartitionKey());
                return await service.InvokeAsync(actorId, actor => RemotingProxy.CallAsync(actor, method, args));
            });
        }
    }

    public static class ActorServiceProxy
    {
        public static IActorService Create(Uri serviceUri, ActorId actorId)
        {
            return ServiceProxy.Create<IActorService>(serviceUri, new Services.Client.ServicePartitionKey(actorId.GetPartitionKey()));
        }
    }
}

namespace Microsoft.ServiceFabric.Actors.Runtime
{
    public interface IRemindable
    {
        Task ReceiveReminderAsync(string reminderName, byte[] state, TimeSpan dueTime, TimeSpan period);
    }

    public interface IActorReminder
    {
        string Name { get; }
        byte[] State { get; }
        TimeSpan DueTime { get; }
        TimeSpan Period { get; }
    }

    public enum StatePersistence { None = 0, Volatile = 1, Persisted = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StatePersistenceAttribute : Attribute
    {
        public StatePersistenceAttribute(StatePersistence statePersistence) { StatePersistence = statePersistence; }

        public StatePersistence StatePersistence { get; }
    }

    public sealed class ActorTypeInformation
    {
        public Type ImplementationType { get; private set; }
        public IEnumerable<Type> InterfaceTypes { get; private set; }
        public bool IsRemindable { get; private set; }
        public StatePersistence StatePersistence { get; private set; }
        public string ServiceName { get; private set; }

        public static ActorTypeInformation Get(Type actorType)
        {
            return new ActorTypeInformation
            {
                ImplementationType = actorType,
                InterfaceTypes = actorType.GetInterfaces().Where(i => i != typeof(IActor) && typeof(IActor).IsAssignableFrom(i)).ToList(),
                IsRemindable = typeof(IRemindable).IsAssignableFrom(actorType),
                StatePersistence = (Attribute.GetCustomAttribute(actorType, typeof(StatePersistenceAttribute)) as StatePersistenceAttribute)?.StatePersistence ?? StatePersistence.None,
                ServiceName = actorType.Name
            };
        }
    }

    public interface IActorStateProvider
    {
    }

    public sealed class KvsActorStateProvider : IActorStateProvider
    {
        /// <summary>
        /// The flag is ignored and nothing reads this provider. Actor state always lives in
        /// ActorService's in-memory dictionaries, whatever the StatePersistence attribute says, so
        /// even actors marked Persisted lose their state when the process ends, unlike in Service
        /// Fabric.
        /// </summary>
        public KvsActorStateProvider(bool enableIncrementalBackup = false) { }
    }

    public sealed class ActorServiceSettings
    {
    }

    public interface IActorStateManager
    {
        Task<T> AddOrUpdateStateAsync<T>(string stateName, T addValue, Func<string, T, T> updateValueFactory, CancellationToken cancellationToken = default);

        Task<T> GetStateAsync<T>(string stateName, CancellationToken cancellationToken = default);

        Task<ConditionalValue<T>> TryGetStateAsync<T>(string stateName, CancellationToken cancellationToken = default);

        Task SetStateAsync<T>(string stateName, T value, CancellationToken cancellationToken = default);

        Task<IEnumerable<string>> GetStateNamesAsync(CancellationToken cancellationToken = default);
    }

    internal sealed class ActorStateManager : IActorStateManager
    {
        private readonly ActorService _service;
        private readonly ActorId _actorId;

        public ActorStateManager(ActorService service, ActorId actorId)
        {
            _service = service;
            _actorId = actorId;
        }

        /// <summary>
        /// State is held as Json.NET text under each name, and every call reads or writes it
        /// immediately. Service Fabric serializes with data contracts and saves an actor's changes
        /// only when its method returns, dropping them if the method throws. Here, changes stand
        /// even if the method fails afterwards, and values must round-trip through Json.NET.
        /// </summary>
        private ConcurrentDictionary<string, string> State => _service.States.GetOrAdd(_actorId, _ => new ConcurrentDictionary<string, string>());

        public Task<T> AddOrUpdateStateAsync<T>(string stateName, T addValue, Func<string, T, T> updateValueFactory, CancellationToken cancellationToken = default)
        {
            var json = State.AddOrUpdate(stateName, _ => JsonConvert.SerializeObject(addValue),
                (k, old) => JsonConvert.SerializeObject(updateValueFactory(k, JsonConvert.DeserializeObject<T>(old))));
            return Task.FromResult(JsonConvert.DeserializeObject<T>(json));
        }

        public async Task<T> GetStateAsync<T>(string stateName, CancellationToken cancellationToken = default)
        {
            var res = await TryGetStateAsync<T>(stateName, cancellationToken);
            return res.HasValue ? res.Value : throw new KeyNotFoundException($"Actor state '{stateName}' was not found.");
        }

        public Task<ConditionalValue<T>> TryGetStateAsync<T>(string stateName, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(State.TryGetValue(stateName, out var json)
                ? new ConditionalValue<T>(true, JsonConvert.DeserializeObject<T>(json))
                : new ConditionalValue<T>(false, default));
        }

        public Task SetStateAsync<T>(string stateName, T value, CancellationToken cancellationToken = default)
        {
            State[stateName] = JsonConvert.SerializeObject(value);
            return Task.CompletedTask;
        }

        public Task<IEnumerable<string>> GetStateNamesAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult<IEnumerable<string>>(State.Keys.ToList());
        }
    }

    public abstract class ActorBase
    {
        protected ActorBase(ActorService actorService, ActorId actorId)
        {
            ActorService = actorService;
            Id = actorId;
        }

        public ActorService ActorService { get; }
        public ActorId Id { get; }
    }

    public abstract class Actor : ActorBase
    {
        protected Actor(ActorService actorService, ActorId actorId) : base(actorService, actorId)
        {
            StateManager = new ActorStateManager(actorService, actorId);
        }

        public IActorStateManager StateManager { get; }

        protected IActorReminder GetReminder(string reminderName)
        {
            return ActorService.Reminders.TryGetValue((Id, reminderName), out var reminder)
                ? reminder
                : throw new FabricException($"Reminder '{reminderName}' is not registered for actor {Id}.");
        }

        protected Task<IActorReminder> RegisterReminderAsync(string reminderName, byte[] state, TimeSpan dueTime, TimeSpan period)
        {
            return Task.FromResult<IActorReminder>(ActorService.RegisterReminder(Id, reminderName, state, dueTime, period));
        }

        protected Task UnregisterReminderAsync(IActorReminder reminder)
        {
            if (ActorService.Reminders.TryRemove((Id, reminder.Name), out var removed)) removed.Cancellation.Cancel();
            return Task.CompletedTask;
        }
    }

    internal sealed class ActorReminder : IActorReminder
    {
        public string Name { get; set; }
        public byte[] State { get; set; }
        public TimeSpan DueTime { get; set; }
        public TimeSpan Period { get; set; }
        public CancellationTokenSource Cancellation { get; set; }
    }

    public class ActorService : StatefulServiceBase, IActorService
    {
        private readonly Func<ActorService, ActorId, ActorBase> _actorFactory;
        private readonly ConcurrentDictionary<ActorId, ActorBase> _actors = new ConcurrentDictionary<ActorId, ActorBase>();
        private readonly ConcurrentDictionary<ActorId, SemaphoreSlim> _turns = new ConcurrentDictionary<ActorId, SemaphoreSlim>();
        private CancellationToken _replicaToken;

        internal readonly ConcurrentDictionary<ActorId, ConcurrentDictionary<string, string>> States = new ConcurrentDictionary<ActorId, ConcurrentDictionary<string, string>>();
        internal readonly ConcurrentDictionary<(ActorId, string), ActorReminder> Reminders = new ConcurrentDictionary<(ActorId, string), ActorReminder>();

        public ActorService(StatefulServiceContext context,
            ActorTypeInformation actorTypeInfo,
            Func<ActorService, ActorId, ActorBase> actorFactory = null,
            Func<ActorBase, IActorStateProvider, IActorStateManager> stateManagerFactory = null,
            IActorStateProvider stateProvider = null,
            ActorServiceSettings settings = null)
            : base(context)
        {
            ActorTypeInformation = actorTypeInfo;
            _actorFactory = actorFactory ?? ((s, id) => (ActorBase)Activator.CreateInstance(actorTypeInfo.ImplementationType, s, id));
        }

        public ActorTypeInformation ActorTypeInformation { get; }

        internal override Task OpenReplicaAsync(CancellationToken cancellationToken)
        {
            _replicaToken = cancellationToken;
            return base.OpenReplicaAsync(cancellationToken);
        }

        /// <summary>Runs one call of the actor at a time, activating it first.</summary>
        internal async Task<object> InvokeAsync(ActorId actorId, Func<ActorBase, Task<object>> call)
        {
            // Each actor has one semaphore and no call-context reentrancy. An actor that calls
            // itself, directly or through a chain of proxies, waits on its own turn forever,
            // whereas Service Fabric's default logical reentrancy lets such chains through.
            // Reminder ticks take the same turn.
            var turn = _turns.GetOrAdd(actorId, _ => new SemaphoreSlim(1, 1));
            await turn.WaitAsync();
            try
            {
                // Once activated, an actor stays in _actors until DeleteActorAsync removes it. It
                // is never deactivated for being idle, unlike in Service Fabric.
                return await call(_actors.GetOrAdd(actorId, id => _actorFactory(this, id)));
            }
            finally
            {
                turn.Release();
            }
        }

        public Task DeleteActorAsync(ActorId actorId, CancellationToken cancellationToken)
        {
            return InvokeAsync(actorId, actor =>
            {
                foreach (var key in Reminders.Keys.Where(k => k.Item1.Equals(actorId)))
                {
                    if (Reminders.TryRemove(key, out var reminder)) reminder.Cancellation.Cancel();
                }
                States.TryRemove(actorId, out _);
                _actors.TryRemove(actorId, out _);
                return Task.FromResult<object>(null);
            });
        }

        internal ActorReminder RegisterReminder(ActorId actorId, string name, byte[] state, TimeSpan dueTime, TimeSpan period)
        {
            var reminder = new ActorReminder
            {
                Name = name, State = state, DueTime = dueTime, Period = period,
                Cancellation = CancellationTokenSource.CreateLinkedTokenSource(_replicaToken)
            };
            Reminders.AddOrUpdate((actorId, name), reminder, (k, old) =>
            {
                old.Cancellation.Cancel();
                return reminder;
            });
            _ = FireReminderAsync(actorId, reminder);
            return reminder;
        }

        /// <summary>
        /// Reminders exist only in memory, end when the replica token is cancelled, and are not
        /// written by BackupAsync, so a restart or restore loses them. Service Fabric keeps
        /// reminders with the actor's state.
        /// </summary>
        private async Task FireReminderAsync(ActorId actorId, ActorReminder reminder)
        {
            var token = reminder.Cancellation.Token;
            try
            {
                await Task.Delay(reminder.DueTime < TimeSpan.Zero ? TimeSpan.Zero : reminder.DueTime, token);
                while (!token.IsCancellationRequested)
                {
                    await InvokeAsync(actorId, async actor =>
                    {
                        if (!token.IsCancellationRequested)
                            await ((IRemindable)actor).ReceiveReminderAsync(reminder.Name, reminder.State, reminder.DueTime, reminder.Period);
                        return null;
                    });
                    if (reminder.Period < TimeSpan.Zero) return; // one-shot reminder
                    await Task.Delay(reminder.Period, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Reminder {reminder.Name} of actor {actorId} failed: {ex}");
            }
        }

        /// <summary>Writes the whole state of the actors to a new folder and hands it to the backup callback.</summary>
        public async Task BackupAsync(BackupDescription backupDescription)
        {
            var folder = Path.Combine(Context.CodePackageActivationContext.TempDirectory, "Backup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var states = States.Select(s => new SavedActorState { Kind = s.Key.Kind, Id = s.Key.ToString(), State = s.Value });
                await File.WriteAllTextAsync(Path.Combine(folder, "ActorState.json"), JsonConvert.SerializeObject(states));
                await backupDescription.BackupCallback(new BackupInfo(folder, backupDescription.Option), CancellationToken.None);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        internal override async Task RestoreStateAsync(string backupFolderPath)
        {
            var json = await File.ReadAllTextAsync(Path.Combine(backupFolderPath, "ActorState.json"));
            States.Clear();
            foreach (var saved in JsonConvert.DeserializeObject<List<SavedActorState>>(json))
            {
                var id = saved.Kind == ActorIdKind.Long ? new ActorId(long.Parse(saved.Id))
                    : saved.Kind == ActorIdKind.Guid ? new ActorId(Guid.Parse(saved.Id)) : new ActorId(saved.Id);
                States[id] = saved.State;
            }
        }

        private sealed class SavedActorState
        {
            public ActorIdKind Kind { get; set; }
            public string Id { get; set; }
            public ConcurrentDictionary<string, string> State { get; set; }
        }
    }

    public static class ActorRuntime
    {
        public static Task RegisterActorAsync<TActor>(Func<StatefulServiceContext, ActorTypeInformation, ActorService> actorServiceFactory)
            where TActor : ActorBase
        {
            var typeInfo = ActorTypeInformation.Get(typeof(TActor));
            return LocalCluster.RegisterTypeAsync(typeof(TActor).Name + "ServiceType", c => actorServiceFactory((StatefulServiceContext)c, typeInfo));
        }
    }
}
