/*
 * Starts the process that hosts the platform's Service Fabric services and its web manager. Main
 * first registers the service types with the Service Fabric runtime: two stateful services, an
 * actor service for scheduled services, and a stateless listening-host type. It then builds and
 * runs the ASP.NET Core host, and that run keeps the process alive while the runtime creates
 * replicas of the registered types. A failed registration is logged to an event source and
 * rethrown, so the process ends before the web host starts.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.ServiceFabric.Actors.Runtime;
using Microsoft.ServiceFabric.Services.Runtime;
using SolviLix.Platform.Base.Types.Configuration;
using SolviLix.Platform.SF.ActorsBase;
using SolviLix.Platform.SF.ActorsBase.Backup;
using SolviLix.Platform.SF.ActorsBase.Configuration;
using SolviLix.Platform.WebManager;

namespace SolviLix.Platform.SF.Services
{
    public static class Program
    {
        /// <summary>
        /// Registers the service types with Service Fabric, then runs the Web Manager in the same process.
        /// </summary>
        public static async Task Main(string[] args)
        {
            await RegisterServiceTypesAsync();
            await CreateWebHost(args).RunAsync();
        }

        public static async Task RegisterServiceTypesAsync()
        {
            try
            {
                // Read once from the "Config" configuration package, and shared by the actor
                // service and every actor it creates.
                var config = new AppConfigPackage(new ServiceFabricConfigurationProvider("Config").Data);

                await ServiceRuntime.RegisterServiceAsync("SolviLix.Platform.SF.ServiceManagerType",
                    context => new ServiceManager(context));
                PlatformStatefulServiceEventSource.Current.ServiceTypeRegistered(Process.GetCurrentProcess().Id, typeof(ServiceManager).Name);

                await ServiceRuntime.RegisterServiceAsync("SolviLix.Platform.SF.GCManagerType",
                    context => new GCManager(context));
                PlatformStatefulServiceEventSource.Current.ServiceTypeRegistered(Process.GetCurrentProcess().Id, typeof(GCManager).Name);

                // The runtime calls this factory per replica, and the factory builds each
                // ScheduledServiceActor with the shared configuration.
                await ActorRuntime.RegisterActorAsync<ScheduledServiceActor>((context, actorType) =>
                    new BackupActorService(config, context, actorType, (service, id) => new ScheduledServiceActor(service, id, config)));
                PlatformStatefulServiceEventSource.Current.ServiceTypeRegistered(Process.GetCurrentProcess().Id, typeof(ScheduledServiceActor).Name);
            }
            catch (Exception e)
            {
                PlatformStatefulServiceEventSource.Current.ServiceHostInitializationFailed(e.ToString());
                throw;
            }

            try
            {
                // This type name is repeated in ServiceManager, which creates listening services
                // of this type, so the two must change together.
                await ServiceRuntime.RegisterServiceAsync("SolviLix.Platform.SF.NodeHostServiceType",
                    context => new NodeHostService(context));
                PlatformStatelessServiceEventSource.Current.ServiceTypeRegistered(Process.GetCurrentProcess().Id, typeof(NodeHostService).Name);
            }
            catch (Exception e)
            {
                PlatformStatelessServiceEventSource.Current.ServiceHostInitializationFailed(e.ToString());
                throw;
            }
        }

        public static IHost CreateWebHost(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>())
                .Build();
        }
    }
}
