// STAND-IN: Service Fabric Reliable Services (runtime, partition keys, remoting proxies) over the
// in-process local cluster (see Fabric.cs). A remoting call reaches the replica of the partition that
// holds the key; its arguments and result are copied as remoting would serialize them.
using System;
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

        internal virtual Task OpenReplicaAsync(CancellationToken cancellationToken) => OnDataLossAsync(new RestoreContext(this), cancellationToken);

        internal virtual Task RestoreStateAsync(string backupFolderPath) => Task.CompletedTask;

        Task IReplica.OpenReplicaAsync(CancellationToken cancellationToken) => OpenReplicaAsync(cancellationToken);

        Task IReplica.RunReplicaAsync(CancellationToken cancellationToken) => RunAsync(cancellationToken);
    }

    public class StatefulService : StatefulServiceBase
    {
        public StatefulService(StatefulServiceContext serviceContext) : base(serviceContext) { }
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
            return _service.RestoreStateAsync(restoreDescription.BackupFolderPath);
        }
    }
}
