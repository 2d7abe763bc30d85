/*
 * Holds the registrations in memory in two concurrent dictionaries: scheduled services keyed by
 * ServiceID and listening services keyed by ServiceUri, plus the script files, custom files and an
 * application version. RunAsync loads the last saved snapshot into these fields. Each change that
 * must be kept is followed by SaveStateAsync, which writes the whole snapshot under one key.
 * Scheduled-service changes are then forwarded to that service's actor together with the current
 * version. Listening services are only registered here until CreateHostServiceInstancesAsync asks
 * the cluster to create them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Fabric;
using System.Fabric.Description;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Client;
using Microsoft.ServiceFabric.Data.Collections;
using Microsoft.ServiceFabric.Services.Runtime;
using SolviLix.Platform.Base.Types.Exceptions;
using SolviLix.Platform.Common.Configuration;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.SF.ActorsBase;
using SolviLix.Platform.SF.ActorsBase.Interfaces;
using SolviLix.Platform.SF.ActorsBase.Services;

namespace SolviLix.Platform.SF.Services
{
    /// <summary>
    /// Keeps the scheduled and listening services of its partition and the application's script files;
    /// hands scheduled services on to their actors and listening services to Service Fabric.
    /// What it keeps is saved in a reliable dictionary, so a replica that takes over or opens again goes on with it.
    /// </summary>
    public class ServiceManager : StatefulService, IBusinessServiceManager
    {
        /// <summary>
        /// Must equal the listening-host type name registered in Program, or the created services
        /// would name a type that Program never registered.
        /// </summary>
        private const string HostServiceType = "SolviLix.Platform.SF.NodeHostServiceType";
        /// <summary>
        /// Used both as the reliable dictionary's name and as the single key inside it, so the
        /// dictionary holds at most one entry.
        /// </summary>
        private const string StateName = "ServiceManagerState";

        private readonly ConcurrentDictionary<string, ServiceInfo> _services = new ConcurrentDictionary<string, ServiceInfo>();
        private readonly ConcurrentDictionary<string, HostServiceInfo> _hostServices = new ConcurrentDictionary<string, HostServiceInfo>();
        private readonly FabricClient _fabricClient = new FabricClient();
        private ApplicationCommonData _commonData = new ApplicationCommonData { ScriptFiles = new List<ApplicationFile>() };
        private List<ApplicationFile> _customFiles = new List<ApplicationFile>();
        /// <summary>
        /// Stays "0" until a configuration is applied; UpdateConfiguration replaces it.
        /// </summary>
        private string _appVersion = "0";
        /// <summary>
        /// Lets only one SaveStateAsync run at a time, so two concurrent changes write their
        /// snapshots one after another rather than in overlapping transactions.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);

        public ServiceManager(StatefulServiceContext context)
            : base(context)
        {
        }

        private string AppUrl => Context.CodePackageActivationContext.ApplicationName;

        /// <summary>
        /// Restores the in-memory fields from the saved snapshot; the transaction is only read and
        /// is disposed without a commit. With no snapshot, as on a first start, the initial values
        /// stay: no services and version "0". Until this has run, the getters return those initial
        /// values.
        /// </summary>
        protected override async Task RunAsync(CancellationToken cancellationToken)
        {
            var store = await StateManager.GetOrAddAsync<IReliableDictionary<string, ManagerState>>(StateName);
            using (var tx = StateManager.CreateTransaction())
            {
                var saved = await store.TryGetValueAsync(tx, StateName);
                if (saved.HasValue)
                {
                    // Entries are rekeyed from their own descriptors, by ServiceID for scheduled
                    // services and ServiceUri for listening services, matching the keys used
                    // everywhere else here.
                    saved.Value.Services.ForEach(s => _services[s.Service.ServiceID] = s);
                    saved.Value.HostServices.ForEach(s => _hostServices[s.Service.ServiceUri] = s);
                    _commonData = saved.Value.CommonData;
                    _customFiles = saved.Value.CustomFiles;
                    _appVersion = saved.Value.AppVersion;
                }
            }
        }

        /// <summary>
        /// Writes the whole current state, not just the change, under one key and commits. The
        /// lists are built inside the lock, so the last save to run holds everything changed before
        /// it started.
        /// </summary>
        private async Task SaveStateAsync()
        {
            await _saveLock.WaitAsync();
            try
            {
                var store = await StateManager.GetOrAddAsync<IReliableDictionary<string, ManagerState>>(StateName);
                using (var tx = StateManager.CreateTransaction())
                {
                    await store.SetAsync(tx, StateName, new ManagerState
                    {
                        Services = _services.Values.ToList(),
                        HostServices = _hostServices.Values.ToList(),
                        CommonData = _commonData,
                        CustomFiles = _customFiles,
                        AppVersion = _appVersion
                    });
                    await tx.CommitAsync();
                }
            }
            finally
            {
                _saveLock.Release();
            }
        }

        private class ManagerState
        {
            public List<ServiceInfo> Services { get; set; }
            public List<HostServiceInfo> HostServices { get; set; }
            public ApplicationCommonData CommonData { get; set; }
            public List<ApplicationFile> CustomFiles { get; set; }
            public string AppVersion { get; set; }
        }

        #region Application data

        /// <summary>
        /// Replaces the script and custom files and stamps a new version from the current UTC clock
        /// ticks as a decimal string. It then saves, registers each listening service, and creates
        /// or updates each scheduled service. Because the version is set first, every descriptor
        /// handed to an actor in the loop carries the new version. Services absent from appConfig
        /// are not removed.
        /// </summary>
        public async Task UpdateConfiguration(ApplicationConfiguration appConfig, CancellationToken cancellationToken)
        {
            _commonData = new ApplicationCommonData { ScriptFiles = appConfig.ScriptFiles };
            _customFiles = appConfig.CustomFiles;
            _appVersion = DateTime.UtcNow.Ticks.ToString();
            await SaveStateAsync();
            PlatformStatefulServiceEventSource.Current.InfoMessage(Context, new { Message = "Application configuration updated.", Version = _appVersion, CustomFiles = _customFiles.Count });

            foreach (var hostSrv in appConfig.ListeningServices)
            {
                await CreateOrUpdateHostServiceRegistrationAsync(hostSrv);
            }
            foreach (var busSrv in appConfig.ScheduledServices)
            {
                await CreateOrUpdateBusServiceAsync(busSrv);
            }
        }

        public Task<ApplicationCommonData> GetApplicationCommonData()
        {
            return Task.FromResult(_commonData);
        }

        public Task<string> GetApplicationVersion()
        {
            return Task.FromResult(_appVersion);
        }

        #endregion

        #region Scheduled services

        /// <summary>
        /// Adds or replaces by ServiceID; an existing ServiceInfo object is kept and only its
        /// descriptor is swapped, so its ReportedStatus survives. The descriptor is saved before
        /// the actor is told, so if the actor call throws, the change is already stored and the
        /// exception reaches the caller.
        /// </summary>
        public async Task<ServiceOperationResult<string>> CreateOrUpdateBusServiceAsync(ServiceDescriptor service)
        {
            _services.AddOrUpdate(service.ServiceID,
                id => new ServiceInfo { Service = service },
                (id, existing) => { existing.Service = service; return existing; });
            await SaveStateAsync();
            PlatformStatefulServiceEventSource.Current.InfoMessage(Context, new { Message = "Scheduled service saved.", service.ServiceID, service.ServiceName });

            await HandOnToActorAsync(service);
            return ServiceOperationResult<string>.Success(service.ServiceID);
        }

        /// <summary>
        /// Unlike CreateOrUpdateBusServiceAsync, this only changes a known ServiceID and returns a
        /// failure result for an unknown one instead of adding it.
        /// </summary>
        public async Task<ServiceOperationResult> UpdateServiceAsync(ServiceDescriptor service)
        {
            if (!_services.TryGetValue(service.ServiceID, out var info))
            {
                return NotFound(service.ServiceID);
            }

            info.Service = service;
            await SaveStateAsync();
            await HandOnToActorAsync(service);
            return ServiceOperationResult.Success();
        }

        /// <summary>
        /// Marks the descriptor with RemovalRequested and tells the actor while the entry still
        /// exists. Only after the actor call succeeds is the entry removed and the state saved, so
        /// a throwing actor call leaves the service registered.
        /// </summary>
        public async Task<ServiceOperationResult> DeleteServiceAsync(string serviceID)
        {
            if (!_services.TryGetValue(serviceID, out var info))
            {
                return NotFound(serviceID);
            }

            info.Service.RemovalRequested = true;
            await HandOnToActorAsync(info.Service);
            _services.TryRemove(serviceID, out _);
            await SaveStateAsync();
            PlatformStatefulServiceEventSource.Current.InfoMessage(Context, new { Message = "Scheduled service deleted.", ServiceID = serviceID });
            return ServiceOperationResult.Success();
        }

        /// <summary>
        /// Start and stop share RequestStopAsync and differ only in the StopRequested value
        /// written.
        /// </summary>
        public Task<ServiceOperationResult> StartBusServiceAsync(string serviceID)
        {
            return RequestStopAsync(serviceID, false);
        }

        public Task<ServiceOperationResult> StopBusServiceAsync(string serviceID)
        {
            return RequestStopAsync(serviceID, true);
        }

        public Task<List<ServiceInfo>> GetServiceListAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(_services.Values.ToList());
        }

        public Task<ServiceDescriptorInfo> GetBusServiceDescriptorAsync(string serviceID)
        {
            return Task.FromResult(_services.TryGetValue(serviceID, out var info) ? ToDescriptorInfo(info.Service) : null);
        }

        /// <summary>
        /// Status reports change only memory: they are not saved on their own and reach the
        /// reliable dictionary with the next save. Unknown IDs are ignored.
        /// </summary>
        public Task ReportServiceCurrentStatus(string serviceID, ServiceOperationalStatus status)
        {
            if (_services.TryGetValue(serviceID, out var info))
            {
                info.ReportedStatus = status;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A descriptor without a Job keeps no stop flag, yet it is still saved and handed to the
        /// actor unchanged.
        /// </summary>
        private async Task<ServiceOperationResult> RequestStopAsync(string serviceID, bool stopRequested)
        {
            if (!_services.TryGetValue(serviceID, out var info))
            {
                return NotFound(serviceID);
            }

            if (info.Service.Job != null)
            {
                info.Service.Job.StopRequested = stopRequested;
            }
            await SaveStateAsync();
            await HandOnToActorAsync(info.Service);
            return ServiceOperationResult.Success();
        }

        /// <summary>
        /// The actor's ActorId is the ServiceID, and its actor service address comes from
        /// Utils.GetServiceUri, given the application name and the ServiceID.
        /// </summary>
        private Task HandOnToActorAsync(ServiceDescriptor service)
        {
            var actor = ActorProxy.Create<IPlatformBusServiceActor>(new ActorId(service.ServiceID), Utils.GetServiceUri(AppUrl, service.ServiceID));
            return actor.UpdateService(ToDescriptorInfo(service));
        }

        /// <summary>
        /// Pairs the descriptor with the version current at the time of the call.
        /// </summary>
        private ServiceDescriptorInfo ToDescriptorInfo(ServiceDescriptor service)
        {
            return new ServiceDescriptorInfo { Descriptor = service, CurrentAppVersion = _appVersion };
        }

        private static ServiceOperationResult NotFound(string serviceID)
        {
            return ServiceOperationResult.Failure($"Service '{serviceID}' not found.");
        }

        #endregion

        #region Listening services

        /// <summary>
        /// Registers or replaces by ServiceUri, keeping an existing ServiceInfo object; this only
        /// records the description and creates no service in the cluster.
        /// </summary>
        public Task CreateOrUpdateHostServiceRegistrationAsync(HostServiceDescriptor service)
        {
            _hostServices.AddOrUpdate(service.ServiceUri,
                uri => new HostServiceInfo { Service = service },
                (uri, existing) => { existing.Service = service; return existing; });
            PlatformStatefulServiceEventSource.Current.InfoMessage(Context, new { Message = "Listening service registered.", service.ServiceUri, service.ServiceName });
            return SaveStateAsync();
        }

        public Task<List<HostServiceInfo>> GetHostServicesListAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(_hostServices.Values.ToList());
        }

        public Task<HostServiceDescriptorInfo> GetHostServiceDescriptorAsync(string serviceUri)
        {
            return Task.FromResult(_hostServices.TryGetValue(serviceUri, out var info)
                ? new HostServiceDescriptorInfo { Descriptor = info.Service, CurrentAppVersion = _appVersion }
                : null);
        }

        public Task ReportHostServiceCurrentStatus(string serviceUri, ServiceOperationalStatus status)
        {
            if (_hostServices.TryGetValue(serviceUri, out var info))
            {
                info.ReportedStatus = status;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates a stateless service of the host type with the registered InstanceCount and one
        /// singleton partition. An unregistered URI throws before the cluster is contacted. A
        /// failure from the cluster, such as a service that already exists, propagates to the
        /// caller.
        /// </summary>
        public async Task CreateHostServiceInstancesAsync(string serviceUri)
        {
            if (!_hostServices.TryGetValue(serviceUri, out var info))
            {
                throw new SolviLixServiceNotFoundException($"Listening service '{serviceUri}' is not registered.");
            }

            await _fabricClient.ServiceManager.CreateServiceAsync(new StatelessServiceDescription
            {
                ApplicationName = new Uri(AppUrl),
                ServiceName = new Uri(serviceUri),
                ServiceTypeName = HostServiceType,
                InstanceCount = info.Service.InstanceCount,
                PartitionSchemeDescription = new SingletonPartitionSchemeDescription()
            });
            PlatformStatefulServiceEventSource.Current.InfoMessage(Context, new { Message = "Listening service created.", ServiceUri = serviceUri });
        }

        /// <summary>
        /// Deletes the running service but leaves its registration; false means the cluster had no
        /// such service, and other failures propagate.
        /// </summary>
        public async Task<bool> DeleteHostServiceInstancesAsync(string serviceUri)
        {
            try
            {
                await _fabricClient.ServiceManager.DeleteServiceAsync(new DeleteServiceDescription(new Uri(serviceUri)));
                PlatformStatefulServiceEventSource.Current.InfoMessage(Context, new { Message = "Listening service deleted.", ServiceUri = serviceUri });
                return true;
            }
            catch (FabricElementNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Drops only the registration and leaves any running instances. An unknown URI is a no-op
        /// but still triggers a save.
        /// </summary>
        public Task DeleteHostServiceRegistrationAsync(string serviceUri)
        {
            _hostServices.TryRemove(serviceUri, out _);
            return SaveStateAsync();
        }

        #endregion
    }
}
