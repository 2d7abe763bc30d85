/*
 * Remoting contract of the service manager. It covers configuration, application data, and the
 * lifecycle, descriptors and status of business services addressed by service ID and host services
 * addressed by service URI. The bus service actor uses it to fetch its current descriptor and to
 * report status, and it also hands the proxy to the script file source.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Services.Remoting;
using SolviLix.Platform.Common.Configuration;
using SolviLix.Platform.Common.Services;

namespace SolviLix.Platform.SF.ActorsBase.Services
{
    public interface IBusinessServiceManager : IService
    {
        Task UpdateConfiguration(ApplicationConfiguration appConfig, CancellationToken cancellationToken);

        Task<ApplicationCommonData> GetApplicationCommonData();

        Task<string> GetApplicationVersion();

        Task<ServiceOperationResult<string>> CreateOrUpdateBusServiceAsync(ServiceDescriptor service);

        Task<ServiceOperationResult> UpdateServiceAsync(ServiceDescriptor service);

        Task<ServiceOperationResult> DeleteServiceAsync(string serviceID);

        Task<ServiceOperationResult> StartBusServiceAsync(string serviceID);

        Task<ServiceOperationResult> StopBusServiceAsync(string serviceID);

        Task<List<ServiceInfo>> GetServiceListAsync(CancellationToken cancellationToken);

        Task<List<HostServiceInfo>> GetHostServicesListAsync(CancellationToken cancellationToken);

        Task<HostServiceDescriptorInfo> GetHostServiceDescriptorAsync(string serviceUri);

        /// <summary>
        /// Called on every job reminder by the bus service actor, which saves the result as its
        /// last received descriptor.
        /// </summary>
        Task<ServiceDescriptorInfo> GetBusServiceDescriptorAsync(string serviceID);

        /// <summary>
        /// Receives the statuses a bus service actor reports, each after the actor has already
        /// saved it in its own state.
        /// </summary>
        Task ReportServiceCurrentStatus(string serviceID, ServiceOperationalStatus status);

        Task ReportHostServiceCurrentStatus(string serviceUri, ServiceOperationalStatus status);

        Task CreateOrUpdateHostServiceRegistrationAsync(HostServiceDescriptor service);

        Task CreateHostServiceInstancesAsync(string serviceUri);

        Task<bool> DeleteHostServiceInstancesAsync(string serviceUri);

        Task DeleteHostServiceRegistrationAsync(string serviceUri);
    }
}
