// STAND-IN: the in-process local cluster behind the Service Fabric stand-in (see Fabric.cs).
// It reads ApplicationManifest.xml from the working directory, names the application
// "fabric:/" + its type name less "Type", and runs one replica a partition of each service whose
// type has been registered. Actor state is kept in memory by the replica, so every actor replica opens
// empty (data loss); a partition's reliable collections stay with the partition while the cluster runs.
using System.Collections.Generic;
using System.Fabric.Description;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.ServiceFabric.Data;

namespace System.Fabric
{
    internal interface IReplica
    {
        Task OpenReplicaAsync(CancellationToken cancellationToken);

        Task RunReplicaAsync(CancellationToken cancellationToken);
    }

    internal sealed class PartitionEntry
    {
        public ServicePartitionInformation Information;
        public TaskCompletionSource<object> Ready = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenSource Cancellation;
        public IReliableStateManager StateManager = new ReliableStateManager();
    }

    internal sealed class ServiceEntry
    {
        public Uri ApplicationName;
        public Uri Name;
        public string TypeName;
        public bool Stateful;
        public List<PartitionEntry> Partitions = new List<PartitionEntry>();
    }

    public static class LocalCluster
    {
        private static readonly object _sync = new object();
        private static readonly List<ServiceEntry> _services = new List<ServiceEntry>();
        private static readonly Dictionary<string, Func<ServiceContext, object>> _factories = new Dictionary<string, Func<ServiceContext, object>>();
        private static readonly NodeContext _node = new NodeContext { NodeName = "_Node_0" };
        private static long _lastReplicaId;
        private static readonly DiagnosticEvents _diagnosticEvents = new DiagnosticEvents();

        internal static CodePackageActivationContext ActivationContext { get; }
        internal static string ApplicationTypeVersion { get; }
        internal static string ManifestVersion { get; }

        static LocalCluster()
        {
            var root = XDocument.Load(Path.Combine(Directory.GetCurrentDirectory(), "ApplicationManifest.xml")).Root;
            var typeName = (string)root.Attribute("ApplicationTypeName");
            ApplicationTypeVersion = (string)root.Attribute("ApplicationTypeVersion");
            ManifestVersion = (string)root.Descendants().FirstOrDefault(e => e.Name.LocalName == "ServiceManifestRef")?.Attribute("ServiceManifestVersion");
            var appName = "fabric:/" + (typeName.EndsWith("Type") ? typeName.Substring(0, typeName.Length - 4) : typeName);
            var temp = Path.Combine(Path.GetTempPath(), "LocalCluster", typeName);
            Directory.CreateDirectory(temp);
            ActivationContext = new CodePackageActivationContext { ApplicationName = appName, ApplicationTypeName = typeName, TempDirectory = temp };

            foreach (var svc in root.Descendants().Where(e => e.Name.LocalName == "Service"))
            {
                var kind = svc.Elements().First();
                var entry = new ServiceEntry
                {
                    ApplicationName = new Uri(appName),
                    Name = new Uri(appName + "/" + (string)svc.Attribute("Name")),
                    TypeName = (string)kind.Attribute("ServiceTypeName"),
                    Stateful = kind.Name.LocalName == "StatefulService"
                };
                var scheme = kind.Elements().FirstOrDefault(e => e.Name.LocalName == "UniformInt64Partition");
                if (scheme == null)
                {
                    AddPartition(entry, new SingletonPartitionInformation());
                }
                else
                {
                    Int128 low = (long)scheme.Attribute("LowKey"), high = (long)scheme.Attribute("HighKey");
                    var count = (int)scheme.Attribute("PartitionCount");
                    var size = (high - low + 1) / count;
                    for (var i = 0; i < count; i++)
                    {
                        var pLow = low + i * size;
                        AddPartition(entry, new Int64RangePartitionInformation { LowKey = (long)pLow, HighKey = i == count - 1 ? (long)high : (long)(pLow + size - 1) });
                    }
                }
                _services.Add(entry);
            }
        }

        private static void AddPartition(ServiceEntry service, ServicePartitionInformation info)
        {
            // a partition keeps its id for the service's lifetime, across restarts of the cluster
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(service.Name + "#" + service.Partitions.Count));
            // The id comes from the service name and partition index, so a service deleted and
            // created again under the same name gets the same id here, unlike Service Fabric,
            // which gives a newly created service new partition ids.
            info.Id = new Guid(hash);
            service.Partitions.Add(new PartitionEntry { Information = info });
        }

        internal static List<ServiceEntry> Services()
        {
            lock (_sync) return _services.ToList();
        }

        internal static ServiceEntry FindService(Uri serviceName)
        {
            lock (_sync)
            {
                return _services.FirstOrDefault(s => s.Name == serviceName)
                    ?? throw new FabricElementNotFoundException($"Service '{serviceName}' does not exist.");
            }
        }

        internal static Task RegisterTypeAsync(string serviceTypeName, Func<ServiceContext, object> factory)
        {
            lock (_sync)
            {
                _factories[serviceTypeName] = factory;
                foreach (var service in _services.Where(s => s.TypeName == serviceTypeName))
                {
                    service.Partitions.ForEach(p => Open(service, p));
                }
            }
            return Task.CompletedTask;
        }

        internal static void CreateService(ServiceDescription description)
        {
            lock (_sync)
            {
                if (_services.Any(s => s.Name == description.ServiceName))
                    throw new FabricElementAlreadyExistsException($"Service '{description.ServiceName}' already exists.");

                var entry = new ServiceEntry
                {
                    ApplicationName = description.ApplicationName,
                    Name = description.ServiceName,
                    TypeName = description.ServiceTypeName,
                    Stateful = !(description is StatelessServiceDescription)
                };
                // Every created service gets one singleton partition and one replica or instance
                // here, whatever PartitionSchemeDescription and InstanceCount the description
                // carries; Service Fabric honours both.
                AddPartition(entry, new SingletonPartitionInformation());
                _services.Add(entry);
                entry.Partitions.ForEach(p => Open(entry, p));
            }
        }

        internal static void DeleteService(Uri serviceName)
        {
            var service = FindService(serviceName);
            lock (_sync) _services.Remove(service);
            foreach (var p in service.Partitions)
            {
                p.Cancellation?.Cancel();
                p.Ready.TrySetException(new FabricElementNotFoundException($"Service '{serviceName}' was deleted."));
            }
        }

        internal static IReliableStateManager StateManagerOf(Guid partitionId)
        {
            lock (_sync) return _services.SelectMany(s => s.Partitions).First(p => p.Information.Id == partitionId).StateManager;
        }

        /// <summary>Finds the partition of the service that holds the key and waits until its replica serves.</summary>
        internal static async Task<object> ResolveAsync(Uri serviceName, long? partitionKey)
        {
            var service = FindService(serviceName);
            var partition = service.Partitions.FirstOrDefault(p => !(p.Information is Int64RangePartitionInformation r)
                    || (partitionKey >= r.LowKey && partitionKey <= r.HighKey))
                ?? throw new FabricException($"No partition of '{serviceName}' holds the key {partitionKey}.");
            return await partition.Ready.Task;
        }

        /// <summary>
        /// Stand-in only: closes every replica and opens it again, as a restart of the node does.
        /// The replicas open empty, so each stateful one goes through data loss first.
        /// </summary>
        public static async Task RestartAsync()
        {
            List<Task<object>> opened;
            lock (_sync)
            {
                foreach (var p in _services.SelectMany(s => s.Partitions))
                {
                    p.Cancellation?.Cancel();
                    p.Ready = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                foreach (var s in _services) s.Partitions.ForEach(p => Open(s, p));
                opened = _services.Where(s => _factories.ContainsKey(s.TypeName)).SelectMany(s => s.Partitions).Select(p => p.Ready.Task).ToList();
            }
            await Task.WhenAll(opened);
        }

        private static void Open(ServiceEntry service, PartitionEntry partition)
        {
            if (!_factories.TryGetValue(service.TypeName, out var factory)) return; // listed, not run
            ServiceContext context = service.Stateful ? new StatefulServiceContext() : new StatelessServiceContext();
            context.ServiceName = service.Name;
            context.ServiceTypeName = service.TypeName;
            context.PartitionId = partition.Information.Id;
            context.ReplicaOrInstanceId = Interlocked.Increment(ref _lastReplicaId);
            context.CodePackageActivationContext = ActivationContext;
            context.NodeContext = _node;
            var cancellation = partition.Cancellation = new CancellationTokenSource();
            var ready = partition.Ready;
            Task.Run(async () =>
            {
                try
                {
                    var replica = (IReplica)factory(context);
                    await replica.OpenReplicaAsync(cancellation.Token);
                    // RunAsync starts as the replica begins to serve, as Service Fabric opens its listeners beside it
                    var run = replica.RunReplicaAsync(cancellation.Token);
                    ready.TrySetResult(replica);
                    await run;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Replica of {service.Name} failed: {ex}");
                    ready.TrySetException(ex);
                }
            });
        }
    }
}
