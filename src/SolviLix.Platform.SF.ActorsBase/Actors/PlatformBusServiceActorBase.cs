/*
 * Base for actors that each run one scheduled job script for a business service whose ID is the
 * actor ID. UpdateService stores the descriptor pushed by the service manager and registers a
 * one-shot reminder for the next scheduled run. ReceiveReminderAsync then fetches the latest
 * descriptor, runs the script, reports the outcome and registers the next one-shot reminder, so
 * each run schedules the one after it. The last received descriptor and the last reported status
 * are kept in actor state under fixed keys, and are read back when the service manager cannot be
 * reached or a report carries no new result.
 */
using System;
using System.Fabric;
using System.IO;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Client;
using Microsoft.ServiceFabric.Actors.Runtime;
using Microsoft.ServiceFabric.Services.Client;
using Microsoft.ServiceFabric.Services.Remoting.Client;
using Microsoft.ServiceFabric.Services.Runtime;
using SolviLix.Platform.Base.Types.Configuration;
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.SF.ActorsBase.Interfaces;
using SolviLix.Platform.SF.ActorsBase.Providers;
using SolviLix.Platform.SF.ActorsBase.Services;
using SolviLix.Platform.ScriptRunner;
using SolviLix.Platform.ScriptRunner.Types;

namespace SolviLix.Platform.SF.ActorsBase.Actors
{
    public abstract class PlatformBusServiceActorBase : ObservableActorBase, IPlatformBusServiceActor, IRemindable
    {
        /// <summary>
        /// Fixed state keys shared by the update, reminder and reporting paths; renaming either one
        /// means values saved under the old key are no longer read.
        /// </summary>
        private const string LastReportedStatusKey = "~LastStatus~C98AB32017464C349F189242986358A0";
        private const string LastReceivedDescriptor = "~LastReceivedDescriptor~C98AB32017464C349F189242986358A0";
        /// <summary>
        /// The only reminder name this class registers, which is why ReceiveReminderAsync does not
        /// check reminderName.
        /// </summary>
        private const string JobReminderName = "~JobReminder~";
        private const string AppFilesRootFolder = "APPS0BC06EB54E70A99FF1EEB4C87EA2";

        /// <summary>
        /// Read synchronously from the application's base directory each time an actor instance is
        /// constructed; if the file is missing, construction throws.
        /// </summary>
        private readonly string HostFunctionsScript = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostFunctionsScript.js"));
        private readonly TimeSpan ScriptFileProviderTimeout = TimeSpan.FromSeconds(10);

        protected readonly string _myID;
        protected readonly ServicePartitionKey _myPartitionKey;
        private readonly Uri _serviceManagerUri;
        protected readonly string _applicationUri;
        protected readonly IEdgeNodeEngine _scriptEngine;
        private readonly GarbageCollectorProvider _gcProvider;

        public PlatformBusServiceActorBase(ActorService actorService, ActorId actorId,
            IBusnessServiceActorConfiguration actorConfig)
            : base(actorService, actorId)
        {
            _myID = actorId.GetStringId();
            // Partition key derived from the actor ID, so service manager calls for this ID always
            // target the same partition.
            _myPartitionKey = new ServicePartitionKey(new ActorId(_myID).GetPartitionKey());

            _applicationUri = actorService.Context.CodePackageActivationContext.ApplicationName;

            // Sibling service addresses are built by appending fixed names to the application
            // name, e.g. fabric:/App becomes fabric:/App/SolviLix.Platform.SF.ServiceManager.
            _serviceManagerUri =
                new Uri(_applicationUri + "/SolviLix.Platform.SF.ServiceManager");

            var gcManagerUri = new Uri(_applicationUri + "/SolviLix.Platform.SF.GCManager");
            _gcProvider = new GarbageCollectorProvider(gcManagerUri);
            // One engine per actor instance, reused by every job run of this actor.
            _scriptEngine = new EdgeScriptEngine();
        }

        #region Public API

        /// <summary>
        /// Applies a pushed descriptor in order: it rejects a null or foreign descriptor, handles
        /// removal, saves the descriptor, clears the current reminder, then either reschedules the
        /// job or reports it stopped. Every exit after the save reports status to the service
        /// manager.
        /// </summary>
        public async Task UpdateService(ServiceDescriptorInfo serviceDescriptorInfo)
        {
            PlatformActorEventSource.Current.VerboseMessage(this, "Updating service descriptor in the actor.");
            if (serviceDescriptorInfo?.Descriptor == null)
            {
                PlatformActorEventSource.Current.ErrorMessage(this, new { Message = "Can't update service without descriptor.", ServiceID = _myID });
                throw new ArgumentNullException(nameof(serviceDescriptorInfo));
            }

            var serviceDescriptor = serviceDescriptorInfo.Descriptor;
            // A descriptor for another service ID is refused, so this method never stores or
            // schedules another service's job.
            if (serviceDescriptor.ServiceID != _myID)
            {
                PlatformActorEventSource.Current.ErrorMessage(this, new { Message = "Wrong serviceID in the received service descriptor.", ServiceID = _myID });
                throw new ArgumentNullException(nameof(serviceDescriptorInfo));
            }

            // Removal only unregisters the reminder and asks for garbage collection; nothing is
            // saved and no status is reported.
            if (serviceDescriptor.RemovalRequested)
            {
                await RemoveReminderAsync();
                await _gcProvider.RequestGarbageCollection(_myID);
                return;
            }

            var lastSavedStatus =
                await GetDeserializedStateValueAsync<ServiceOperationalStatus>(LastReportedStatusKey);

            // Rebuilds the last execution outcome from the saved status so the reports below keep
            // it: Failure becomes a failed result with its error, Success a non-failed one, and no
            // saved status or NotStarted gives null.
            var lastResult = lastSavedStatus == null || lastSavedStatus.LastResult == ExecutionResult.NotStarted
                ? null
                : new ScriptResult
                {
                    Failed = lastSavedStatus.LastResult == ExecutionResult.Failure,
                    ErrorMessage = lastSavedStatus.LastExecutionError
                };

            // Saved before any scheduling so the reminder path can fall back to it when the
            // service manager is unreachable or a run throws.
            await SaveStateValueAsync(LastReceivedDescriptor, serviceDescriptorInfo);

            // Clearing first means every stop exit below leaves no reminder registered, while the
            // scheduled path registers a fresh one.
            var hadReminder = await RemoveReminderAsync();

            var serviceManager = ServiceProxy.Create<IBusinessServiceManager>(_serviceManagerUri, _myPartitionKey);

            if (serviceDescriptor.Job == null)
            {
                var errMsg = "Service stopped, there is no job provided.";
                PlatformActorEventSource.Current.WarningMessage(this, new { Message = errMsg, serviceDescriptor.ServiceName, ServiceID = _myID });
                await ReportStatusAsync(serviceManager, ServiceStatus.Stopped, lastResult, DateTime.UtcNow, errMsg);
                return;
            }

            if (serviceDescriptor.Job.StopRequested)
            {
                var srvMsg = "Service updated and stopped by Service Manager.";
                PlatformActorEventSource.Current.WarningMessage(this, new { Message = srvMsg, serviceDescriptor.ServiceName, ServiceID = _myID });
                await ReportStatusAsync(serviceManager, ServiceStatus.Stopped, lastResult, DateTime.UtcNow, srvMsg);
                return;
            }

            // Null when the job has no schedule or the schedule yields no next run; the reminder
            // then stays removed.
            var nextRun = await UpdateReminder(serviceDescriptor.Job);
            if (nextRun == null)
            {
                var errMsg = "Service stopped, there is no schedule provided.";
                PlatformActorEventSource.Current.WarningMessage(this, new { Message = errMsg, serviceDescriptor.ServiceName, ServiceID = _myID });
                await ReportStatusAsync(serviceManager, ServiceStatus.Stopped, lastResult, DateTime.UtcNow, errMsg);
                return;
            }

            var msg = "Job updated and scheduled.";
            PlatformActorEventSource.Current.InfoMessage(this, new { Message = msg, serviceDescriptor.ServiceName, ServiceID = _myID, NextRun = nextRun.Value });
            await ReportStatusAsync(serviceManager, ServiceStatus.Running, lastResult, nextRun.Value, msg);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Runs one scheduled job: gets the current descriptor, honours stop requests and missing
        /// scripts, reports Executing, runs the script, reports the result and registers the next
        /// one-shot reminder. An early return that skips UpdateReminder leaves no reminder, so
        /// nothing here runs the job again until UpdateService schedules it.
        /// </summary>
        public async Task ReceiveReminderAsync(string reminderName, byte[] state, TimeSpan dueTime, TimeSpan period)
        {
            // Declared outside the try so the catch can still report through it; it stays null if
            // creating the proxy throws, and ReportStatusAsync then only saves state.
            IBusinessServiceManager serviceManager = null;
            try
            {
                PlatformActorEventSource.Current.InfoMessage(this, new { Message = "Received job reminder.", ServiceID = _myID });
                serviceManager = ServiceProxy.Create<IBusinessServiceManager>(_serviceManagerUri, _myPartitionKey);
                // Falls back to the saved descriptor when the service manager call fails, and
                // throws into the catch below when neither is available.
                var srvDescriptorInfo = await GetUpdatedDescriptorFromServiceManager(serviceManager);
                if (srvDescriptorInfo?.Descriptor == null)
                {
                    PlatformActorEventSource.Current.ErrorMessage(this, new { Message = "Service stopped - Service descriptor not found by the manager.", ServiceID = _myID });
                    await ReportStatusAsync(serviceManager, ServiceStatus.Stopped, null, DateTime.UtcNow, "Service stopped - Service descriptor not found by the manager.");
                    return;
                }
                var srvDescriptor = srvDescriptorInfo.Descriptor;
                PlatformActorEventSource.Current.VerboseMessage(this, "Received latest job descriptor from service manager for service ID " + _myID);

                if (srvDescriptor.Job != null && srvDescriptor.Job.StopRequested)
                {
                    PlatformActorEventSource.Current.InfoMessage(this, new { Message = "Service stopped by Service Manager", ServiceID = _myID });
                    await
                        ReportStatusAsync(serviceManager, ServiceStatus.Stopped, null, DateTime.UtcNow,
                            "Service stopped as requested.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(srvDescriptor?.Job?.JobScript))
                {
                    PlatformActorEventSource.Current.WarningMessage(this, new { Message = "Service stopped - no job script provided.",
                        ServiceID = _myID });
                    await
                        ReportStatusAsync(serviceManager, ServiceStatus.Stopped, null, DateTime.UtcNow,
                            "Service stopped - no job script provided.");
                    return;
                }

                // Executing is reported with a null result, so it keeps the previous outcome.
                await ReportStatusAsync(serviceManager, ServiceStatus.Executing, null, DateTime.UtcNow, "Starting job.");
                // Script errors come back as a failed result rather than an exception, so the
                // Running report that follows carries either outcome; a failure fetching script
                // files still throws into the catch.
                var result = await ExecuteJobScriptAsync(srvDescriptorInfo, serviceManager);
                
                await ReportStatusAsync(serviceManager, ServiceStatus.Running, result, DateTime.UtcNow, "Job execution success.");

                // The reminder never repeats by itself, so without this call no further run is
                // scheduled.
                var nextRun = await UpdateReminder(srvDescriptor.Job);
                if (nextRun == null)
                {
                    PlatformActorEventSource.Current.WarningMessage(this, new { Message = "Service stopped after job execution - next run not scheduled", ServiceID = _myID });
                    await
                        ReportStatusAsync(serviceManager, ServiceStatus.Stopped, null, DateTime.UtcNow,
                            "Completed job execution. Can't schedule next job execution, no schedule defined.");
                    return;
                }

                PlatformActorEventSource.Current.InfoMessage(this, new { Message = "Scheduled next job run.", ServiceID = _myID, NextRun = nextRun.Value });
                // A null result here makes ReportStatusAsync copy the outcome saved by the Running
                // report above, so the waiting status still shows it.
                await
                    ReportStatusAsync(serviceManager, ServiceStatus.Running, null, nextRun.Value,
                        "Completed job execution. Waiting for the next run.");
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost exception, so a cause wrapped by async or
                // remoting layers is what gets reported.
                string exMsg = ex.GetBaseException().Message;
                try
                {
                    // keep the job scheduled: its one-shot reminder has fired, and the run that registers the next one failed
                    var lastDescriptor = await GetDeserializedStateValueAsync<ServiceDescriptorInfo>(LastReceivedDescriptor);
                    var job = lastDescriptor?.Descriptor?.Job;
                    if (job != null && !job.StopRequested)
                    {
                        await UpdateReminder(job);
                    }
                    // Reported as Running with a failed result and the current time; if
                    // serviceManager is null here, only state is updated.
                    await
                        ReportStatusAsync(serviceManager, ServiceStatus.Running,
                            new ScriptResult {Failed = true, ErrorMessage = exMsg}, DateTime.UtcNow, exMsg);
                }
                finally
                {
                    // In finally so the error is logged even when the recovery steps above throw;
                    // that second exception then leaves this method.
                    PlatformActorEventSource.Current.ErrorMessage(this, new { Message = "System error processing job reminder.",
                        ServiceID = _myID, Exception = ex.GetBaseException().ToString() });
                }
            }
        }

        /// <summary>
        /// Loads the script files for the descriptor's application version and runs the job script
        /// with host functions bound to this actor and descriptor. Failures while loading files
        /// propagate to the caller; failures while running are logged and returned as a failed
        /// ScriptResult carrying the base exception message.
        /// </summary>
        private async Task<ScriptResult> ExecuteJobScriptAsync(ServiceDescriptorInfo srvDescriptorInfo,
            IBusinessServiceManager serviceManager)
        {
            var filesProvider = new ScriptFilesProvider(new ScriptFileSourceManager(serviceManager),
                ScriptFileProviderTimeout);
            var scriptFiles =
                await
                    filesProvider.GetScriptFilesAsync(srvDescriptorInfo.CurrentAppVersion, "../");

            try
            {
                // A new runner per run, sharing the actor's single script engine and the host
                // functions script read at construction.
                var scriptRunner = new EdgeScriptRunner(_scriptEngine,
                    new ScriptHostFunctions(this, srvDescriptorInfo, HostFunctionsScript, true));
                var resultJson = await scriptRunner.ExecuteScriptAsync(scriptFiles,
                    srvDescriptorInfo.Descriptor.Job.JobScript);

                return new ScriptResult {ResultJson = resultJson};
            }
            catch (Exception ex)
            {
                var errMsg = ex.GetBaseException().Message;
                PlatformActorEventSource.Current.WarningMessage(this, new { Message = "Job execution failed.", ServiceID = _myID, Exception = ex.GetBaseException().ToString() });
                return new ScriptResult {Failed = true, ErrorMessage = errMsg};
            }
        }

        /// <summary>
        /// Prefers the service manager's current descriptor and saves it as the last received one;
        /// if that call fails, it returns the saved descriptor instead. With nothing usable saved,
        /// it reports Stopped and rethrows the original service manager exception, which the inner
        /// catch logs and rethrows again.
        /// </summary>
        private async Task<ServiceDescriptorInfo> GetUpdatedDescriptorFromServiceManager(
            IBusinessServiceManager serviceManager)
        {
            try
            {
                var srvDescriptorInfo = await serviceManager.GetBusServiceDescriptorAsync(_myID);
                await SaveStateValueAsync(LastReceivedDescriptor, srvDescriptorInfo);
                PlatformActorEventSource.Current.VerboseMessage(this, "Saved updated service descriptor received from Service Manager");
                return srvDescriptorInfo;
            }
            catch (Exception ex)
            {
                PlatformActorEventSource.Current.WarningMessage(this, new { Message = "Error caling Service Manager for updates. Using last saved service descriptor.",
                    ServiceID = _myID, Exception = ex.GetBaseException().ToString() });
                try
                {
                    var srvDescriptorInfo =
                        await GetDeserializedStateValueAsync<ServiceDescriptorInfo>(LastReceivedDescriptor);
                    if (srvDescriptorInfo?.Descriptor == null)
                    {
                        PlatformActorEventSource.Current.ErrorMessage(this, new { Message = "Service stopped - last Service descriptor not found in the state.", ServiceID = _myID });
                        await
                            ReportStatusAsync(serviceManager, ServiceStatus.Stopped, null, DateTime.UtcNow,
                                "Service stopped - last Service descriptor not found in the state.");
                        throw;
                    }

                    return srvDescriptorInfo;
                }
                catch (Exception eex)
                {
                    PlatformActorEventSource.Current.ErrorMessage(this, new { Message = "Error retrieving saved service descriptor.",
                        ServiceID = _myID, Exception = eex.GetBaseException().ToString() });
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true when the job reminder existed and was unregistered, and false when the
        /// lookup or unregistering threw a FabricException, as happens when none is registered.
        /// </summary>
        private async Task<bool> RemoveReminderAsync()
        {
            try
            {
                var reminder = GetReminder(JobReminderName);
                await UnregisterReminderAsync(reminder);
                PlatformActorEventSource.Current.VerboseMessage(this, "Removed job reminder");
                return true;
            }
            catch (FabricException)
            {
                PlatformActorEventSource.Current.VerboseMessage(this, "Job reminder not found");
            }

            return false;
        }

        /// <summary>
        /// Computes the next run from the job schedule and, when there is one, registers the job
        /// reminder to fire at that time. A period of -1 ms disables repeating, so each
        /// registration fires once; for example, a next run 5 minutes from now gives a due time of
        /// 5 minutes. Returns null without registering when the job, its schedule or the computed
        /// next run is null.
        /// </summary>
        private async Task<DateTime?> UpdateReminder(JobDescriptor jobDescriptor)
        {
            // validate schedule
            var nextRun = jobDescriptor?.JobSchedule?.CalculateNextRun();
            if (nextRun != null)
            {
                await RegisterReminderAsync(
                    JobReminderName,
                    null,
                    nextRun.Value.Subtract(DateTime.UtcNow),
                    TimeSpan.FromMilliseconds(-1));
            }
            return nextRun;
        }

        /// <summary>
        /// Builds and stores the status, then sends it to the service manager when one is given. A
        /// null lastResult carries forward the outcome and error of the previously saved status, or
        /// NotStarted with no error if none was saved. A given result maps Failed to Failure and
        /// anything else to Success.
        /// </summary>
        private async Task ReportStatusAsync(IBusinessServiceManager serviceManager, ServiceStatus stt, ScriptResult lastResult, DateTime dt, string message)
        {
            var res = ExecutionResult.NotStarted;
            string errMsg = null;

            if (lastResult == null)
            {
                var lastReported = await GetDeserializedStateValueAsync<ServiceOperationalStatus>(LastReportedStatusKey);
                if (lastReported != null)
                {
                    res = lastReported.LastResult;
                    errMsg = lastReported.LastExecutionError;
                }
            }
            else
            {
                res = lastResult.Failed ? ExecutionResult.Failure : ExecutionResult.Success;
                errMsg = lastResult.ErrorMessage;
            }
            
            var status = new ServiceOperationalStatus(stt, res, dt, message)
            {
                LastExecutionError = errMsg
            };

            // Saved before the remote call, so local state holds this status even if reporting to
            // the manager throws.
            await SaveStateValueAsync(LastReportedStatusKey, status);
            if (serviceManager != null)
            {
                await serviceManager.ReportServiceCurrentStatus(_myID, status);
            }
        }
        #endregion
    }

}
