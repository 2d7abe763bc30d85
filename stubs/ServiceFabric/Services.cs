// STAND-IN: Service Fabric Reliable Services (runtime, partition keys, remoting proxies) over the
// in-process local cluster (see Fabric.cs). A remoting call reaches the replica of the partition that
// holds the key; its arguments and result are copied as remoting would serialize them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Fabric;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Data;
using Microsoft.ServiceFabric.Services.Client;
using Newtonsoft.Json;

namespace Microsoft.ServiceFabric.Services.Remoting
{
    public interface IService
    {
    }
}

namespace Microsoft.ServiceFabric.Services.Client
{
    public sealed class ServicePartitionKey
    {
        public ServicePartitionKey() { }

        public ServicePartitionKey(long partitionKey) { Value = partitionKey; }

        public object Value { get; }
    }
}

namespace Microsoft.ServiceFabric.Services.Remoting.Client
{
    public static class ServiceProxy
    {
        public static TServiceInterface Create<TServiceInterface>(Uri serviceUri, ServicePartitionKey partitionKey = null)
            where TServiceInterface : IService
        {
            return RemotingProxy.Create<TServiceInterface>(async (method, args) =>
            {
                var replica = await LocalCluster.ResolveAsync(serviceUri, (long?)partitionKey?.Value);
                return await RemotingProxy.CallAsync(replica, method, args);
            });
        }
    }

    public class RemotingProxy : DispatchProxy
    {
        private Func<MethodInfo, object[], Task<object>> _handler;

        internal static T Create<T>(Func<MethodInfo, object[], Task<object>> handler)
        {
            var proxy = DispatchProxy.Create<T, RemotingProxy>();
            ((RemotingProxy)(object)proxy)._handler = handler;
            return proxy;
        }

        internal static async Task<object> CallAsync(object target, MethodInfo method, object[] args)
        {
            object returned;
            try
            {
                returned = method.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            var task = (Task)returned;
            await task;
            return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var parameters = targetMethod.GetParameters();
            var copies = args.Select((a, i) => Copy(a, parameters[i].ParameterType)).ToArray();
            var call = _handler(targetMethod, copies);
            if (!targetMethod.ReturnType.IsGenericType)
            {
                return call;
            }
            return typeof(RemotingProxy).GetMethod(nameof(ResultAsync), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(targetMethod.ReturnType.GetGenericArguments()[0])
                .Invoke(null, new object[] { call });
        }

        private static async Task<T> ResultAsync<T>(Task<object> call)
        {
            return (T)Copy(await call, typeof(T));
        }

        private static object Copy(object value, Type type)
        {
            if (value == null || type.IsValueType || type == typeof(string) || type == typeof(ActorId))
            {
                return value;
            }
            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value), type);
        }
    }
}

namespace Microsoft.ServiceFabric.Services.Runtime
{
    public abstract class StatefulServiceBase : IReplica
    {
        protected StatefulServiceBase(StatefulServiceContext serviceContext)
        {
            Context = serviceContext;
        }

        public StatefulServiceContext Context { get; }

        protected virtual Task RunAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        protected virtual Task<bool> OnDataLossAsync(RestoreContext restoreCtx, CancellationToken cancellationToken) => Task.FromResult(false);

        /// <summary>
        /// Each open of the replica calls OnDataLossAsync here, so restore code runs on every start
        /// or restart. Service Fabric calls it only when the partition is suspected to have lost
        /// data.
        /// </summary>
        internal virtual Task OpenReplicaAsync(CancellationToken cancellationToken) => OnDataLossAsync(new RestoreContext(this), cancellationToken);

        internal virtual Task RestoreStateAsync(string backupFolderPath) => Task.CompletedTask;

        Task IReplica.OpenReplicaAsync(CancellationToken cancellationToken) => OpenReplicaAsync(cancellationToken);

        Task IReplica.RunReplicaAsync(CancellationToken cancellationToken) => RunAsync(cancellationToken);
    }

    public class StatefulService : StatefulServiceBase
    {
        public StatefulService(StatefulServiceContext serviceContext) : base(serviceContext)
        {
            StateManager = LocalCluster.StateManagerOf(serviceContext.PartitionId);
        }

        public IReliableStateManager StateManager { get; }
    }

    public class StatelessService : IReplica
    {
        public StatelessService(StatelessServiceContext serviceContext)
        {
            Context = serviceContext;
        }

        public StatelessServiceContext Context { get; }

        protected virtual Task RunAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        Task IReplica.OpenReplicaAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        Task IReplica.RunReplicaAsync(CancellationToken cancellationToken) => RunAsync(cancellationToken);
    }

    public static class ServiceRuntime
    {
        public static Task RegisterServiceAsync(string serviceTypeName, Func<StatefulServiceContext, StatefulServiceBase> serviceFactory)
        {
            return LocalCluster.RegisterTypeAsync(serviceTypeName, c => serviceFactory((StatefulServiceContext)c));
        }

        public static Task RegisterServiceAsync(string serviceTypeName, Func<StatelessServiceContext, StatelessService> serviceFactory)
        {
            return LocalCluster.RegisterTypeAsync(serviceTypeName, c => serviceFactory((StatelessServiceContext)c));
        }
    }
}

namespace Microsoft.ServiceFabric.Data
{
    public struct ConditionalValue<TValue>
    {
        public ConditionalValue(bool hasValue, TValue value)
        {
            HasValue = hasValue;
            Value = value;
        }

        public bool HasValue { get; }
        public TValue Value { get; }
    }

    public interface IReliableState
    {
    }

    public interface ITransaction : IDisposable
    {
        Task CommitAsync();
    }

    public interface IReliableStateManager
    {
        ITransaction CreateTransaction();

        Task<T> GetOrAddAsync<T>(string name) where T : IReliableState;
    }

    /// <summary>
    /// A partition's reliable collections. The local cluster keeps them with the partition, not with the replica,
    /// so a replica that opens again (a restart, a failover) finds what its predecessor committed.
    /// </summary>
    internal sealed class ReliableStateManager : IReliableStateManager
    {
        private readonly ConcurrentDictionary<string, IReliableState> _states = new ConcurrentDictionary<string, IReliableState>();

        public ITransaction CreateTransaction() => new Transaction();

        public Task<T> GetOrAddAsync<T>(string name) where T : IReliableState
        {
            // Whatever T is asked for, a ReliableDictionary is built from T's type arguments, so
            // only IReliableDictionary works in this stub. Service Fabric also provides other
            // reliable collections, such as IReliableQueue.
            var type = typeof(Collections.ReliableDictionary<,>).MakeGenericType(typeof(T).GetGenericArguments());
            return Task.FromResult((T)_states.GetOrAdd(name, _ => (IReliableState)Activator.CreateInstance(type)));
        }
    }

    /// <summary>Applies its writes together when it commits; one that is not committed changes nothing.</summary>
    internal sealed class Transaction : ITransaction
    {
        private static readonly object _commitLock = new object();

        internal readonly List<Action> Writes = new List<Action>();

        public Task CommitAsync()
        {
            lock (_commitLock) Writes.ForEach(w => w());
            Writes.Clear();
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }

    public enum BackupOption { Full = 1, Incremental = 2 }

    public sealed class BackupDescription
    {
        public BackupDescription(BackupOption option, Func<BackupInfo, CancellationToken, Task<bool>> backupCallback)
        {
            Option = option;
            BackupCallback = backupCallback;
        }

        public BackupOption Option { get; }
        public Func<BackupInfo, CancellationToken, Task<bool>> BackupCallback { get; }
    }

    public sealed class BackupInfo
    {
        internal BackupInfo(string directory, BackupOption option)
        {
            Directory = directory;
            Option = option;
        }

        public string Directory { get; }
        public BackupOption Option { get; }
    }

    public enum RestorePolicy { Safe = 0, Force = 1 }

    public sealed class RestoreDescription
    {
        public RestoreDescription(string backupFolderPath, RestorePolicy restorePolicy = RestorePolicy.Safe)
        {
            BackupFolderPath = backupFolderPath;
            Policy = restorePolicy;
        }

        public string BackupFolderPath { get; }
        public RestorePolicy Policy { get; }
    }

    public sealed class RestoreContext
    {
        private readonly Services.Runtime.StatefulServiceBase _service;

        internal RestoreContext(Services.Runtime.StatefulServiceBase service)
        {
            _service = service;
        }

        public Task RestoreAsync(RestoreDescription restoreDescription)
        {
            // Only the folder path is passed on and Policy is ignored. In Service Fabric a Safe
            // restore is refused when the backup is not ahead of the replica's state, while Force
            // restores anyway.
            return _service.RestoreStateAsync(restoreDescription.BackupFolderPath);
        }
    }
}

namespace Microsoft.ServiceFabric.Data.Collections
{
    public interface IReliableDictionary<TKey, TValue> : IReliableState
    {
        Task<ConditionalValue<TValue>> TryGetValueAsync(ITransaction tx, TKey key);

        Task SetAsync(ITransaction tx, TKey key, TValue value);
    }

    /// <summary>Keeps each value serialized, as the replicator copies it.</summary>
    internal sealed class ReliableDictionary<TKey, TValue> : IReliableDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, string> _values = new ConcurrentDictionary<TKey, string>();

        public Task<ConditionalValue<TValue>> TryGetValueAsync(ITransaction tx, TKey key)
        {
            // The transaction is ignored and only committed values are read, so a write made
            // earlier in the same uncommitted transaction is not seen. Service Fabric returns a
            // transaction's own writes to it.
            return Task.FromResult(_values.TryGetValue(key, out var json)
                ? new ConditionalValue<TValue>(true, JsonConvert.DeserializeObject<TValue>(json))
                : new ConditionalValue<TValue>(false, default));
        }

        public Task SetAsync(ITransaction tx, TKey key, TValue value)
        {
            var json = JsonConvert.SerializeObject(value);
            ((Transaction)tx).Writes.Add(() => _values[key] = json);
            return Task.CompletedTask;
        }
    }
}
