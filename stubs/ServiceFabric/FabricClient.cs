// STAND-IN: FabricClient and its query types over the in-process local cluster (see Fabric.cs).
using System.Collections.Generic;
using System.Fabric.Description;
using System.Fabric.Health;
using System.Fabric.Query;
using System.Linq;
using System.Threading.Tasks;

namespace System.Fabric.Query
{
    public enum ApplicationStatus { Invalid = 0, Ready = 1, Upgrading = 2, Creating = 3, Deleting = 4, Failed = 5 }

    public enum ServiceStatus { Unknown = 0, Active = 1, Upgrading = 2, Deleting = 3, Creating = 4, Failed = 5 }

    public enum ServiceKind { Invalid = 0, Stateless = 1, Stateful = 2 }

    public class PagedList<T> : List<T>
    {
        public string ContinuationToken { get; set; }
    }

    public sealed class Application
    {
        public Uri ApplicationName { get; internal set; }
        public string ApplicationTypeName { get; internal set; }
        public string ApplicationTypeVersion { get; internal set; }
        public ApplicationStatus ApplicationStatus { get; internal set; }
        public HealthState HealthState { get; internal set; }
    }

    public sealed class ApplicationList : PagedList<Application> { }

    public sealed class Partition
    {
        public ServicePartitionInformation PartitionInformation { get; internal set; }
    }

    public sealed class ServicePartitionList : PagedList<Partition> { }

    public sealed class Service
    {
        public ServiceKind ServiceKind { get; internal set; }
        public Uri ServiceName { get; internal set; }
        public string ServiceTypeName { get; internal set; }
        public string ServiceManifestVersion { get; internal set; }
        public HealthState HealthState { get; internal set; }
        public ServiceStatus ServiceStatus { get; internal set; }
    }

    public sealed class ServiceList : PagedList<Service> { }
}

namespace System.Fabric
{
    public abstract class ServicePartitionInformation
    {
        public Guid Id { get; internal set; }
    }

    public sealed class SingletonPartitionInformation : ServicePartitionInformation { }

    public sealed class Int64RangePartitionInformation : ServicePartitionInformation
    {
        public long LowKey { get; internal set; }
        public long HighKey { get; internal set; }
    }

    public sealed class FabricClient : IDisposable
    {
        public QueryClient QueryManager { get; } = new QueryClient();
        public ServiceManagementClient ServiceManager { get; } = new ServiceManagementClient();

        public void Dispose() { }

        public sealed class QueryClient
        {
            public Task<ApplicationList> GetApplicationPagedListAsync(ApplicationQueryDescription description)
            {
                return Task.FromResult(Applications(a => description.ApplicationTypeNameFilter == null || a.ApplicationTypeName == description.ApplicationTypeNameFilter));
            }

            public Task<ApplicationList> GetApplicationListAsync(Uri applicationNameFilter)
            {
                return Task.FromResult(Applications(a => applicationNameFilter == null || a.ApplicationName == applicationNameFilter));
            }

            public Task<ServicePartitionList> GetPartitionListAsync(Uri serviceName)
            {
                var list = new ServicePartitionList();
                list.AddRange(LocalCluster.FindService(serviceName).Partitions.Select(p => new Partition { PartitionInformation = p.Information }));
                return Task.FromResult(list);
            }

            public Task<ServiceList> GetServicePagedListAsync(ServiceQueryDescription description)
            {
                var list = new ServiceList();
                // The returned list is always one page with no ContinuationToken. Every service is
                // reported as Active and Ok, and its version comes from LocalCluster, rather than
                // from real health and status as in Service Fabric.
                list.AddRange(LocalCluster.Services()
                    .Where(s => s.ApplicationName == description.ApplicationName
                        && (description.ServiceTypeNameFilter == null || s.TypeName == description.ServiceTypeNameFilter))
                    .Select(s => new Service
                    {
                        ServiceKind = s.Stateful ? ServiceKind.Stateful : ServiceKind.Stateless,
                        ServiceName = s.Name,
                        ServiceTypeName = s.TypeName,
                        ServiceManifestVersion = LocalCluster.ManifestVersion,
                        HealthState = HealthState.Ok,
                        ServiceStatus = ServiceStatus.Active
                    }));
                return Task.FromResult(list);
            }

            private static ApplicationList Applications(Func<Application, bool> filter)
            {
                // The cluster holds exactly one application, built from the local activation
                // context and always reported as Ready and Ok. The filter only decides whether
                // that one application is returned.
                var app = new Application
                {
                    ApplicationName = new Uri(LocalCluster.ActivationContext.ApplicationName),
                    ApplicationTypeName = LocalCluster.ActivationContext.ApplicationTypeName,
                    ApplicationTypeVersion = LocalCluster.ApplicationTypeVersion,
                    ApplicationStatus = ApplicationStatus.Ready,
                    HealthState = HealthState.Ok
                };
                var list = new ApplicationList();
                if (filter(app)) list.Add(app);
                return list;
            }
        }

        public sealed class ServiceManagementClient
        {
            public Task CreateServiceAsync(ServiceDescription description)
            {
                LocalCluster.CreateService(description);
                return Task.CompletedTask;
            }

            public Task DeleteServiceAsync(DeleteServiceDescription description)
            {
                LocalCluster.DeleteService(description.ServiceName);
                return Task.CompletedTask;
            }
        }
    }
}
