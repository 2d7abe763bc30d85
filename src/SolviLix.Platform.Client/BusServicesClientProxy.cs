/*
 * Acts as a client-side facade over a partitioned service manager service inside a Service Fabric
 * application, plus the cluster query API. Each call builds the manager's URI by appending a fixed
 * path to the application URL, then picks a partition. Bulk reads and configuration updates fan
 * out to every partition and merge the results. Single-item operations go to one partition, keyed
 * by the actor partition key of a scheduled service ID or by the key derived from a listening
 * service URI. Configuration can arrive as zip bytes or be downloaded from a storage blob first.
 * One FabricClient is shared by all cluster queries and released on Dispose.
 */
namespace SolviLix.Platform.Client
{
    using Microsoft.ServiceFabric.Actors;
    using Microsoft.ServiceFabric.Services.Client;
    using Microsoft.ServiceFabric.Services.Remoting.Client;
    using Microsoft.Azure.Storage;
    using Microsoft.Azure.Storage.Blob;
    using SolviLix.Platform.Base.Types.Exceptions;
    using SolviLix.Platform.Client.ObjectsBrowser;
    using SolviLix.Platform.Common;
    using SolviLix.Platform.Common.Configuration;
    using SolviLix.Platform.Common.Services;
    using SolviLix.Platform.SF.ActorsBase.Services;
    using System;
    using System.Collections.Generic;
    using System.Fabric;
    using System.Fabric.Query;
    using System.Fabric.Description;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class BusServicesClientProxy : IDisposable
    {
        /// <summary>
        /// Created in the constructor and used by every cluster query in this class; Dispose
        /// releases it, so the proxy must not be used after disposal.
        /// </summary>
        private readonly FabricClient _fabClient;
        private readonly TimeSpan DefaultTransactionTimeout = TimeSpan.FromMinutes(60);
        private const string _serviceManagerUriPart = "/SolviLix.Platform.SF.ServiceManager";
        private const string _hostServiceType = "SolviLix.Platform.SF.NodeHostServiceType";
        /// <summary>
        /// Every scheduled service ID is normalised to start with this prefix before it is hashed
        /// to a partition, so the same name always routes to the same partition.
        /// </summary>
        private const string ScheduledServiceActorNamePrefix = "ScheduledServiceActor:";

        public BusServicesClientProxy()
        {
            _fabClient = new FabricClient();
        }
        
        /// <summary>
        /// Downloads the whole zip into memory, then follows the same path as a direct byte upload.
        /// </summary>
        public async Task UpdateAppConfigurationFromBlob(string appUrl, string connectionString, string containerName, string zipFilePath, bool forceStop, CancellationToken cancellationToken)
        {
            var bts = await ReadBlobToBytes(connectionString, containerName, zipFilePath, cancellationToken);
            await UpdateAppConfiguration(appUrl, bts, forceStop, cancellationToken);
        }
        public async Task UpdateAppConfiguration(string appUrl, byte[] zipFileContent, bool forceStop, CancellationToken cancellationToken)
        {
            // When forceStop is set, every scheduled job is already marked as stop-requested in
            // the returned configuration.
            var appConfig = GetConfigurationFromZipContent(forceStop, zipFileContent);

            // URIs and IDs are filled in before partitioning, because the partition split hashes
            // them; a blank value could not be routed.
            foreach (var hostSrv in appConfig.ListeningServices)
            {
                if (string.IsNullOrWhiteSpace(hostSrv.ServiceUri)) hostSrv.ServiceUri = appUrl + "/ListeningService:" + Guid.NewGuid().ToString("N");
                // A zero instance count is treated as unset and becomes 1; other values pass
                // through unchanged here.
                if (hostSrv.InstanceCount == 0) hostSrv.InstanceCount = 1; //default
            } 

            foreach (var busSrv in appConfig.ScheduledServices)
            {
                if (string.IsNullOrWhiteSpace(busSrv.ServiceID))
                {
                    busSrv.ServiceID = ScheduledServiceActorNamePrefix + Guid.NewGuid().ToString("N");
                }
                else if (!busSrv.ServiceID.StartsWith(ScheduledServiceActorNamePrefix))
                {
                    busSrv.ServiceID = ScheduledServiceActorNamePrefix + busSrv.ServiceID;
                }

            } 

            var serviceManagerUri = new Uri(appUrl + _serviceManagerUriPart);
            var partns = await _fabClient.QueryManager.GetPartitionListAsync(serviceManagerUri);
            // Low keys are sorted ascending, because GetBusAndHostServicesForPartition treats each
            // key as the start of a range that ends at the next higher key.
            var partKeys = partns.Select(p => (p.PartitionInformation as Int64RangePartitionInformation).LowKey).OrderBy(k => k).ToList();

            var tasks = new List<Task>();
            foreach (var pKey in partKeys)
            {
                // Each partition receives only the services whose keys fall in its range; with a
                // single partition it receives the full configuration.
                var partnAppConfig = GetBusAndHostServicesForPartition(appConfig, pKey, partKeys);

                var servicePartitionKey = new ServicePartitionKey(pKey);
                var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(serviceManagerUri, servicePartitionKey);
                tasks.Add(serviceManager.UpdateConfiguration(partnAppConfig, cancellationToken));
            }

            // All partition updates run concurrently; if any fails, the awaited WhenAll rethrows
            // after all have finished.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Fetches one page of applications of the given type; pass the returned continuation token
        /// to get the next page.
        /// </summary>
        public async Task<PagedResultList<SfApplicationInfo>> GetApplicationsInfoAsync(string appType, string continuationToken = null)
        {
            var qryDescr = new ApplicationQueryDescription()
            {
                ContinuationToken = continuationToken,
                ApplicationTypeNameFilter = appType
            };
            var apps = await _fabClient.QueryManager.GetApplicationPagedListAsync(qryDescr);

            // Status and health values are cast numerically into the local enums, so their member
            // values must line up with the Service Fabric enums.
            var res = apps?.Select(
                a => new SfApplicationInfo()
                {
                    ApplicationName = a.ApplicationName?.ToString(),
                    ApplicationStatus = (SfApplicationStatus)a.ApplicationStatus,
                    ApplicationTypeName = a.ApplicationTypeName,
                    ApplicationTypeVersion = a.ApplicationTypeVersion,
                    HealthState = (SfHealthState)a.HealthState
                });

            return new PagedResultList<SfApplicationInfo>(res, apps?.ContinuationToken);
        }

        /// <summary>
        /// Looks up a single application by its full name and returns its info, or null when the
        /// query returns no application.
        /// </summary>
        public async Task<SfApplicationInfo> GetApplicationInfoAsync(string appName)
        {
            var apps = await _fabClient.QueryManager.GetApplicationListAsync(new Uri(appName));

            var res = apps?.Select(
                a => new SfApplicationInfo()
                {
                    ApplicationName = a.ApplicationName?.ToString(),
                    ApplicationStatus = (SfApplicationStatus)a.ApplicationStatus,
                    ApplicationTypeName = a.ApplicationTypeName,
                    ApplicationTypeVersion = a.ApplicationTypeVersion,
                    HealthState = (SfHealthState)a.HealthState
                });

            return new PagedResultList<SfApplicationInfo>(res, null)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Splits the configuration by key range: a partition with low key pKey gets services whose
        /// key is at least pKey and below the next higher low key, and the highest partition takes
        /// every key at or above its own. Example with low keys -100, 0, 100: a key of 50 goes to
        /// partition 0, and a key of 150 goes to partition 100.
        /// </summary>
        private ApplicationConfiguration GetBusAndHostServicesForPartition(ApplicationConfiguration appConfig, long pKey, List<long> partKeys)
        {
            if (partKeys.Count <= 1)
                return appConfig;

            // Custom and script files are shared by reference with the source configuration, so
            // every partition receives the same files.
            var appConfigPartn = new ApplicationConfiguration()
            {
                CustomFiles = appConfig.CustomFiles,
                ScriptFiles = appConfig.ScriptFiles
            };
            // No larger key exists, so this is the highest partition and its range has no upper
            // bound.
            if (!partKeys.Any(k => k > pKey))
            {
                // last key
                appConfigPartn.ScheduledServices = appConfig.ScheduledServices.Where(s => InsideBusPartitionRange(s.ServiceID, pKey)).ToList();
                appConfigPartn.ListeningServices = appConfig.ListeningServices.Where(s => InsideHostPartitionRange(s.ServiceUri, pKey)).ToList();
            }
            else
            {
                // Taking the smallest key above pKey gives this partition's exclusive upper bound,
                // whatever order partKeys is in.
                var nextKey = partKeys.OrderBy(k => k).First(k => k > pKey);
                appConfigPartn.ScheduledServices = appConfig.ScheduledServices.Where(s => InsideBusPartitionRange(s.ServiceID, pKey, nextKey)).ToList();
                appConfigPartn.ListeningServices = appConfig.ListeningServices.Where(s => InsideHostPartitionRange(s.ServiceUri, pKey, nextKey)).ToList();
            }

            return appConfigPartn;
        }

        /// <summary>
        /// Listening services are placed by the key derived from their URI, the same key
        /// GetHostServiceManager uses to route single calls, so the bulk split and single calls
        /// agree.
        /// </summary>
        private bool InsideHostPartitionRange(string serviceUri, long lowKey, long? highKey = null)
        {
            var srvKey = serviceUri.ToPartitionKey(false);
            if (!highKey.HasValue)
                return srvKey >= lowKey;

            return (srvKey >= lowKey && srvKey < highKey);
        }

        /// <summary>
        /// Scheduled services are placed by the Service Fabric actor partition key of their ID, the
        /// same key used by the single-service methods below.
        /// </summary>
        private static bool InsideBusPartitionRange(string serviceID, long lowKey, long? highKey = null)
        {
            var srvKey = new ActorId(serviceID).GetPartitionKey();
            if (!highKey.HasValue)
                return srvKey >= lowKey;

            return (srvKey >= lowKey && srvKey < highKey);
        }

        /// <summary>
        /// Queries every manager partition in parallel and concatenates their service lists; the
        /// merged order follows the partition list order.
        /// </summary>
        public async Task<ServiceOperationResult<List<ServiceInfo>>> GetServiceListAsync(string appUrl, CancellationToken cancellationToken)
        {
            var serviceManagerUri = new Uri(appUrl + _serviceManagerUriPart);
            var partns = await _fabClient.QueryManager.GetPartitionListAsync(serviceManagerUri);
            var ptnTasks = new List<Task<List<ServiceInfo>>>();

            foreach (var ptn in partns)
            {
                var ptnKey = new ServicePartitionKey((ptn.PartitionInformation as Int64RangePartitionInformation).LowKey);
                var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(serviceManagerUri, ptnKey);

                var tsk = serviceManager.GetServiceListAsync(cancellationToken);
                ptnTasks.Add(tsk);
            }

            await Task.WhenAll(ptnTasks);

            // Reading Result is non-blocking here because WhenAll has already completed every
            // task.
            var services = ptnTasks.SelectMany(t => t.Result).ToList();

            return ServiceOperationResult<List<ServiceInfo>>.Success(services);
        }

        /// <summary>
        /// Combines two sources: host registrations held by the manager partitions, and services of
        /// the host service type that actually exist in the cluster.
        /// </summary>
        public async Task<ServiceOperationResult<List<SfNodeHostState>>> GetNodeHostsListAsync(string appUrl, CancellationToken cancellationToken)
        {
            var serviceManagerUri = new Uri(appUrl + _serviceManagerUriPart);
            var partns = await _fabClient.QueryManager.GetPartitionListAsync(serviceManagerUri);

            var ptnTasks = new List<Task<List<HostServiceInfo>>>();

            foreach (var ptn in partns)
            {
                var ptnKey = new ServicePartitionKey((ptn.PartitionInformation as Int64RangePartitionInformation).LowKey);
                var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(serviceManagerUri, ptnKey);

                var tsk = serviceManager.GetHostServicesListAsync(cancellationToken);
                ptnTasks.Add(tsk);
            }

            await Task.WhenAll(ptnTasks);

            // Each registration becomes a state entry whose SfServiceInfo starts empty until a
            // matching cluster service is found.
            var hostStates = ptnTasks.SelectMany(t => t.Result)
                                    .Select(s => new SfNodeHostState()
                                    {
                                        HostNodeRegistration = s
                                    }).ToList();

            var sfServiceInfos = await GetSfHostServicesInfoAsync(new Uri(appUrl));

            // update runtime status based on the SF services
            foreach (var hs in hostStates)
            {
                // Matching is by exact URI string; a registration with no service or no matching
                // cluster service keeps SfServiceInfo null.
                var sf = sfServiceInfos.FirstOrDefault(s => s.ServiceUri == hs.HostNodeRegistration.Service?.ServiceUri);
                if (sf != null)
                {
                    hs.SfServiceInfo = sf;
                }
            }

            // Add all unregistered SF services, if any
            var sfNotRegistered = sfServiceInfos.Where(s => !hostStates.Any(r => s.ServiceUri == r.HostNodeRegistration.Service?.ServiceUri)).ToList();
            foreach (var nr in sfNotRegistered)
            {
                hostStates.Add(new SfNodeHostState { SfServiceInfo = nr });
            }

            return ServiceOperationResult<List<SfNodeHostState>>.Success(hostStates);
        }

        /// <summary>
        /// Pages through the application's services filtered to the host service type, looping
        /// until the query returns no continuation token.
        /// </summary>
        public async Task<List<SfNodeHostServiceInfo>> GetSfHostServicesInfoAsync(Uri appUri)
        {
            var qd = new ServiceQueryDescription(appUri)
            {
                ServiceTypeNameFilter = _hostServiceType,
                ContinuationToken = null
            };

            var resLst = new List<SfNodeHostServiceInfo>();

            do
            {
                var svcs = await _fabClient.QueryManager.GetServicePagedListAsync(qd);
                qd.ContinuationToken = svcs.ContinuationToken;

                // The type name is checked again on each result, so only host service types reach
                // the list even if the server-side filter lets others through.
                var lst = svcs?.Where(s => s.ServiceTypeName == _hostServiceType)
                                .Select(s => new SfNodeHostServiceInfo()
                                    {
                                        HealthState = (SfHealthState)s.HealthState,
                                        ServiceManifestVersion = s.ServiceManifestVersion,
                                        ServiceUri = s.ServiceName.ToString(),
                                        ServiceStatus = (SfServiceStatus)s.ServiceStatus,
                                        ServiceTypeName = s.ServiceTypeName
                                    });
                resLst.AddRange(lst);
            }
            while (qd.ContinuationToken != null);

            return resLst;
        }

        /// <summary>
        /// The ID rule matches UpdateAppConfiguration: a blank ID gets a new random one, and any
        /// other ID is given the prefix if it lacks it. The ID is updated on the passed descriptor
        /// before routing.
        /// </summary>
        public async Task<ServiceOperationResult<string>> CreateOrUpdateBusServiceAsync(string appUrl, ServiceDescriptor busSrv, CancellationToken cancellationToken)
        {
            // create ID
            if (string.IsNullOrWhiteSpace(busSrv.ServiceID))
            {
                busSrv.ServiceID = ScheduledServiceActorNamePrefix + Guid.NewGuid().ToString("N");
            }
            else if (!busSrv.ServiceID.StartsWith(ScheduledServiceActorNamePrefix))
            {
                busSrv.ServiceID = ScheduledServiceActorNamePrefix + busSrv.ServiceID;
            }

            var serviceManagerUri = new Uri(appUrl + _serviceManagerUriPart);
            // The target partition comes from the actor key of the final, prefixed ID, so the call
            // reaches the partition that owns that service.
            var servicePartitionKey = new ServicePartitionKey(new ActorId(busSrv.ServiceID).GetPartitionKey());
            var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(serviceManagerUri, servicePartitionKey);
            return await serviceManager.CreateOrUpdateBusServiceAsync(busSrv);
        }

        /// <summary>
        /// The serviceID is hashed as given, with no prefix added, so callers must pass the full
        /// prefixed ID that creation returned.
        /// </summary>
        public async Task<ServiceOperationResult> StartBusServiceAsync(string appUrl, string serviceID)
        {
            var serviceManagerUri = new Uri(appUrl + _serviceManagerUriPart);
            var servicePartitionKey = new ServicePartitionKey(new ActorId(serviceID).GetPartitionKey());
            var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(serviceManagerUri, servicePartitionKey);
            return await serviceManager.StartBusServiceAsync(serviceID);
        }
        public async Task<ServiceOperationResult> StopBusServiceAsync(string appUrl, string serviceID)
        {
            var serviceManagerUri = new Uri(appUrl + _serviceManagerUriPart);
            var servicePartitionKey = new ServicePartitionKey(new ActorId(serviceID).GetPartitionKey());
            var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(serviceManagerUri, servicePartitionKey);
            return await serviceManager.StopBusServiceAsync(serviceID);
        }
        /// <summary>
        /// Reports success once the partition call completes; a failure inside it surfaces as an
        /// exception, not a false result.
        /// </summary>
        public async Task<ServiceOperationResult<bool>> DeleteBusServiceAsync(string appUrl, string serviceID)
        {
            var serviceManagerUri = new Uri(appUrl + _serviceManagerUriPart);
            var servicePartitionKey = new ServicePartitionKey(new ActorId(serviceID).GetPartitionKey());
            var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(serviceManagerUri, servicePartitionKey);
            await serviceManager.DeleteServiceAsync(serviceID);
            return ServiceOperationResult<bool>.Success(true);
        }

        /// <summary>
        /// Validates input, registers or updates the listening service, and returns its URI. A
        /// blank URI marks a new service and gets a generated one under the application URL.
        /// </summary>
        public async Task<ServiceOperationResult<string>> CreateOrUpdateHostServiceRegistrationAsync(string appUrl, HostServiceDescriptor hostSrv, CancellationToken cancellationToken)
        {
            if (String.IsNullOrEmpty(appUrl)) throw new ArgumentNullException("appUrl");
            if (hostSrv == null) throw new ArgumentNullException("hostSrv");
            ValidateHostParameters(hostSrv);

            bool isNewService = string.IsNullOrWhiteSpace(hostSrv.ServiceUri);
            if (isNewService) hostSrv.ServiceUri = appUrl + "/ListeningService:" + Guid.NewGuid().ToString("N");

            // Routing uses the URI, so for new services it must be assigned before this call.
            var serviceManager = GetHostServiceManager(appUrl, hostSrv.ServiceUri);
            await serviceManager.CreateOrUpdateHostServiceRegistrationAsync(hostSrv);

            // For an existing service, running instances are removed and created again after the
            // registration changes, so they restart with the new settings; a stopped service stays
            // stopped.
            if (!isNewService)
            {
                // restart the service if running
                var hasInstance = await serviceManager.DeleteHostServiceInstancesAsync(hostSrv.ServiceUri);
                if (hasInstance)
                {
                    await serviceManager.CreateHostServiceInstancesAsync(hostSrv.ServiceUri);
                }
            }
            return ServiceOperationResult<string>.Success(hostSrv.ServiceUri);
        }

        /// <summary>
        /// Instance count must be -1 or between 1 and 1000: 0 and 1001 are rejected, -1 and 1000
        /// accepted.
        /// </summary>
        private void ValidateHostParameters(HostServiceDescriptor hostSrv)
        {
            if (hostSrv.InstanceCount > 1000 || (hostSrv.InstanceCount != -1 && hostSrv.InstanceCount < 1))
                throw new SolviLixGeneralException($"Invalid service Instance Count '{hostSrv.InstanceCount}'");

            if (String.IsNullOrWhiteSpace(hostSrv.ServiceName))
                throw new SolviLixGeneralException("Service Name is required");

            if (String.IsNullOrWhiteSpace(hostSrv.ServiceScript))
                throw new SolviLixGeneralException("Service Script is required");
        }

        /// <summary>
        /// Creates the running instances for an already registered listening service.
        /// </summary>
        public async Task<ServiceOperationResult<bool>> EnableHostServiceAsync(string appUrl, string serviceUri)
        {
            if (String.IsNullOrEmpty(appUrl)) throw new ArgumentNullException("appUrl");
            if (String.IsNullOrEmpty(serviceUri)) throw new ArgumentNullException("serviceUri");

            var serviceManager = GetHostServiceManager(appUrl, serviceUri);
            await serviceManager.CreateHostServiceInstancesAsync(serviceUri);
            return ServiceOperationResult<bool>.Success(true);
        }

        /// <summary>
        /// Removes the running instances but keeps the registration, so the service can be enabled
        /// again later.
        /// </summary>
        public async Task<ServiceOperationResult<bool>> DisableHostServiceAsync(string appUrl, string serviceUri)
        {
            if (String.IsNullOrEmpty(appUrl)) throw new ArgumentNullException("appUrl");
            if (String.IsNullOrEmpty(serviceUri)) throw new ArgumentNullException("serviceUri");

            var serviceManager = GetHostServiceManager(appUrl, serviceUri);
            await serviceManager.DeleteHostServiceInstancesAsync(serviceUri);
            return ServiceOperationResult<bool>.Success(true);
        }


        /// <summary>
        /// Instances are removed before the registration, so no running instance outlives its
        /// registration.
        /// </summary>
        public async Task<ServiceOperationResult<bool>> DeleteHostServiceRegistrationAsync(string appUrl, string serviceUri)
        {
            if (String.IsNullOrEmpty(appUrl)) throw new ArgumentNullException("appUrl");
            if (String.IsNullOrEmpty(serviceUri)) throw new ArgumentNullException("serviceUri");

            var serviceManager = GetHostServiceManager(appUrl, serviceUri);
            await serviceManager.DeleteHostServiceInstancesAsync(serviceUri);
            await serviceManager.DeleteHostServiceRegistrationAsync(serviceUri);
            return ServiceOperationResult<bool>.Success(true);
        }

        /// <summary>
        /// Every listening service operation routes by the key derived from the service URI, so one
        /// URI always reaches the same partition.
        /// </summary>
        private static IBusinessServiceManager GetHostServiceManager(string appUrl, string serviceUri)
        {
            var serviceManagerUri = new Uri(appUrl + _serviceManagerUriPart);
            var servicePartitionKey = new ServicePartitionKey(serviceUri.ToPartitionKey(false));
            var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(serviceManagerUri, servicePartitionKey);
            return serviceManager;
        }

        /// <summary>
        /// The whole blob is buffered in memory before it is returned as one array.
        /// </summary>
        private static async Task<byte[]> ReadBlobToBytes(string connectionString, string containerName, string zipFilePath, CancellationToken cancellationToken)
        {
            CloudStorageAccount account = CloudStorageAccount.Parse(connectionString);
            CloudBlobClient blobClient = account.CreateCloudBlobClient();
            CloudBlobContainer blobContainer = blobClient.GetContainerReference(containerName);
            CloudBlockBlob blob = blobContainer.GetBlockBlobReference(zipFilePath);

            var ms = new MemoryStream();
            await blob.DownloadToStreamAsync(ms, cancellationToken);
            var bts = ms.ToArray();
            return bts;
        }

        /// <summary>
        /// Unpacks the zip into a configuration; with forceStop, every scheduled service's job is
        /// flagged as stop-requested before the configuration is sent.
        /// </summary>
        private static ApplicationConfiguration GetConfigurationFromZipContent(bool forceStop, byte[] bts)
        {
            var provider = new ApplicationConfigurationProvider();
            var appConfig = provider.UnpackZipArchive(bts);

            if (forceStop)
            {
                foreach (var s in appConfig.ScheduledServices)
                {
                    s.Job.StopRequested = true;
                }
            }

            return appConfig;
        }

        /// <summary>
        /// Releases the shared FabricClient; the null check keeps Dispose harmless if construction
        /// did not complete.
        /// </summary>
        public void Dispose()
        {
            _fabClient?.Dispose();
        }
    }
}
