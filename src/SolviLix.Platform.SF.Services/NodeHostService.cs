/*
 * Hosts one listening service as a stateless instance that runs the service's script in a loop.
 * Each pass asks the service manager, partitioned by this service's URI, for the current
 * descriptor and reports Running. It then fetches the script files for the descriptor's app
 * version, runs the script, reports the outcome and waits the restart delay. A missing descriptor
 * reports Stopped and ends the instance, and cancellation ends it with a final Stopped report.
 * Each status report carries the previous pass's result.
 */
using System;
using System.Fabric;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Services.Client;
using Microsoft.ServiceFabric.Services.Remoting.Client;
using Microsoft.ServiceFabric.Services.Runtime;
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.SF.ActorsBase;
using SolviLix.Platform.SF.ActorsBase.Providers;
using SolviLix.Platform.SF.ActorsBase.Services;
using SolviLix.Platform.ScriptRunner;
using SolviLix.Platform.ScriptRunner.Types;

namespace SolviLix.Platform.SF.Services
{
    /// <summary>
    /// Runs one listening service: its script in Node.js, and again RestartDelayMillisec after each end,
    /// until the instance is cancelled (the service disabled, deleted or updated).
    /// </summary>
    public class NodeHostService : StatelessService
    {
        /// <summary>
        /// Read from the process's base directory when the instance is constructed; a missing file
        /// fails construction.
        /// </summary>
        private readonly string HostFunctionsScript = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostFunctionsScript.js"));
        private readonly TimeSpan ScriptFileProviderTimeout = TimeSpan.FromSeconds(10);

        private readonly string _serviceUri;
        private readonly Uri _serviceManagerUri;
        private readonly IEdgeNodeEngine _scriptEngine = new EdgeScriptEngine();

        public NodeHostService(StatelessServiceContext context)
            : base(context)
        {
            _serviceUri = context.ServiceName.ToString();
            // The manager is addressed by a fixed service name under this application.
            _serviceManagerUri = new Uri(context.CodePackageActivationContext.ApplicationName + "/SolviLix.Platform.SF.ServiceManager");
        }

        protected override async Task RunAsync(CancellationToken cancellationToken)
        {
            // The partition key comes from this service's URI lower-cased, so every call for this
            // service reaches the same manager partition whatever the URI's casing.
            var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(_serviceManagerUri, new ServicePartitionKey(_serviceUri.ToPartitionKey(false)));
            // Stays null until a script has run, which reports as NotStarted.
            ScriptResult lastResult = null;
            // Kept from the last descriptor read, so if a later fetch throws, the previous delay
            // still applies; 0 before any read means an immediate retry.
            var restartDelay = 0;
            try
            {
                while (true)
                {
                    try
                    {
                        var srvDescriptorInfo = await serviceManager.GetHostServiceDescriptorAsync(_serviceUri);
                        if (srvDescriptorInfo?.Descriptor == null)
                        {
                            var errMsg = "Service stopped - Service descriptor not found by the manager.";
                            PlatformStatelessServiceEventSource.Current.ErrorMessage(Context, new { Message = errMsg, ServiceUri = _serviceUri });
                            await ReportStatusAsync(serviceManager, ServiceStatus.Stopped, lastResult, errMsg);
                            // Returns without a restart, since there is no descriptor to run.
                            return;
                        }
                        restartDelay = srvDescriptorInfo.Descriptor.RestartDelayMillisec;

                        PlatformStatelessServiceEventSource.Current.VerboseMessage(Context, "Starting service script.");
                        await ReportStatusAsync(serviceManager, ServiceStatus.Running, lastResult, "Service script started.");
                        lastResult = await ExecuteServiceScriptAsync(srvDescriptorInfo, serviceManager, cancellationToken);
                        await ReportStatusAsync(serviceManager, ServiceStatus.Running, lastResult,
                            lastResult.Failed ? lastResult.ErrorMessage : "Service script ended. Waiting for the restart.");
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        // While cancellation has not been requested, any error is recorded as the
                        // last result and the loop goes on after the delay. Once it is requested,
                        // exceptions skip this handler and reach the outer one.
                        lastResult = new ScriptResult { Failed = true, ErrorMessage = ex.GetBaseException().Message };
                        PlatformStatelessServiceEventSource.Current.ErrorMessage(Context, new { Message = "System error running the service script.",
                            ServiceUri = _serviceUri, Exception = ex.GetBaseException().ToString() });
                    }

                    // Cancellation during the wait throws OperationCanceledException, which the
                    // outer handler turns into the final Stopped report.
                    await Task.Delay(restartDelay, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                PlatformStatelessServiceEventSource.Current.InfoMessage(Context, new { Message = "Service stopped.", ServiceUri = _serviceUri });
                await ReportStatusAsync(serviceManager, ServiceStatus.Stopped, lastResult, "Service stopped.");
            }
        }

        private async Task<ScriptResult> ExecuteServiceScriptAsync(HostServiceDescriptorInfo srvDescriptorInfo,
            IBusinessServiceManager serviceManager, CancellationToken cancellationToken)
        {
            var filesProvider = new ScriptFilesProvider(new ScriptFileSourceManager(serviceManager),
                ScriptFileProviderTimeout);
            // This call sits outside the try below, so a failure fetching files escapes to
            // RunAsync and is logged there as a system error, not as a script failure.
            var scriptFiles = await filesProvider.GetScriptFilesAsync(srvDescriptorInfo.CurrentAppVersion, "../");

            try
            {
                var scriptRunner = new EdgeScriptRunner(_scriptEngine,
                    new HostServiceScriptFunctions(Context, srvDescriptorInfo, HostFunctionsScript, true));
                // Waiting with the token lets cancellation end the wait; the filter below does not
                // catch it, so it stops the host.
                var resultJson = await scriptRunner.ExecuteScriptAsync(scriptFiles,
                    srvDescriptorInfo.Descriptor.ServiceScript).WaitAsync(cancellationToken);

                // A success result carries the script's returned JSON and no error.
                return new ScriptResult { ResultJson = resultJson };
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                PlatformStatelessServiceEventSource.Current.WarningMessage(Context, new { Message = "Service script failed.", ServiceUri = _serviceUri, Exception = ex.GetBaseException().ToString() });
                return new ScriptResult { Failed = true, ErrorMessage = ex.GetBaseException().Message };
            }
        }

        private Task ReportStatusAsync(IBusinessServiceManager serviceManager, ServiceStatus stt, ScriptResult lastResult, string message)
        {
            // For example, a failed last result with ErrorMessage "boom" reports Failure with
            // LastExecutionError "boom", while a null one reports NotStarted with no error.
            var res = lastResult == null
                ? ExecutionResult.NotStarted
                : lastResult.Failed ? ExecutionResult.Failure : ExecutionResult.Success;
            var status = new ServiceOperationalStatus(stt, res, DateTime.UtcNow, message)
            {
                LastExecutionError = lastResult?.ErrorMessage
            };
            return serviceManager.ReportHostServiceCurrentStatus(_serviceUri, status);
        }
    }
}
