/*
 * Writes trace events for a Service Fabric stateless service through one shared EventSource
 * instance reached via Current. Each public level method takes a StatelessServiceContext, checks
 * IsEnabled, and flattens the context into service, instance, partition, application and node
 * fields. It hands those fields with the text to a private [Event] method of the same level, and
 * that method calls WriteEvent. Info, warning and error convert any object with
 * ToLimitedStringContract; verbose writes its string unchanged. Separate events record host type
 * registration, host start-up failure and request start/stop pairs, each under a keyword bit.
 */
using System.Diagnostics.Tracing;
using System.Fabric;
using System.Threading.Tasks;

using SolviLix.Platform.Common;


namespace SolviLix.Platform.SF.ActorsBase
{
    /// <summary>
    /// Trace sessions subscribe by this name, which keeps these events apart from the stateful
    /// service source even though both classes share event IDs.
    /// </summary>
    [EventSource(Name= EventSourceName)]
    public class PlatformStatelessServiceEventSource : EventSource
    {
        private const string EventSourceName = "SolviLix.Platform.ListeningService";
        /// <summary>
        /// The only instance; the private constructor below means callers always go through
        /// Current.
        /// </summary>
        public static readonly PlatformStatelessServiceEventSource Current = new PlatformStatelessServiceEventSource();

        /// <summary>
        /// These IDs repeat the stateful service source's numbers. That works because IDs need to
        /// be unique only within one EventSource, and listeners tell the two sources apart by name.
        /// </summary>
        const int VerboseEventId = 105;
        const int InformationalEventId = 104;
        const int WarningEventId = 103;
        const int ErrorEventId = 102;
        const int ServiceTypeRegisteredEventId = 3;
        const int ServiceHostInitializationFailedEventId = 4;
        const int ServiceRequestStartEventId = 5;
        const int ServiceRequestStopEventId = 6;

        static PlatformStatelessServiceEventSource()
        {
            // A workaround for the problem where ETW activities do not get tracked until Tasks infrastructure is initialized. 
            // This problem will be fixed in .NET Framework 4.6.2.
            Task.Run(() => { });
        }

        // Instance constructor is private to enforce singleton semantics
        private PlatformStatelessServiceEventSource() : base() { }

        /// <summary>
        /// This overload takes a string rather than an object, so verbose text is written as given,
        /// without ToLimitedStringContract.
        /// </summary>
        [NonEvent]
        public void VerboseMessage(StatelessServiceContext serviceContext, string message)
        {
            // With no listener attached, the context is never read. WriteEvent still applies the
            // level and keyword filter afterwards.
            if (this.IsEnabled())
            {
                this.VerboseMessage(
                    serviceContext.ServiceName.ToString(),
                    serviceContext.ServiceTypeName,
                    serviceContext.InstanceId,
                    serviceContext.PartitionId,
                    serviceContext.CodePackageActivationContext.ApplicationName,
                    serviceContext.CodePackageActivationContext.ApplicationTypeName,
                    serviceContext.NodeContext.NodeName,
                    message);
            }
        }

        /// <summary>
        /// "{7}" selects the message parameter as the rendered text; the other fields remain
        /// structured payload.
        /// </summary>
        [Event(VerboseEventId, Level = EventLevel.Verbose, Message = "{7}")]
        private void VerboseMessage(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string message)
        {
            // The arguments must line up one to one with the parameters above, because EventSource
            // builds the payload by position.
            this.WriteEvent(VerboseEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, message);
        }

        [NonEvent]
        public void InfoMessage(StatelessServiceContext serviceContext, object data)
        {
            if (this.IsEnabled())
            {
                // Conversion happens only once a listener exists, so the object is not stringified
                // when events would be dropped.
                string messageData = data.ToLimitedStringContract();
                
                this.InformationalMessage(
                    serviceContext.ServiceName.ToString(),
                    serviceContext.ServiceTypeName,
                    serviceContext.InstanceId,
                    serviceContext.PartitionId,
                    serviceContext.CodePackageActivationContext.ApplicationName,
                    serviceContext.CodePackageActivationContext.ApplicationTypeName,
                    serviceContext.NodeContext.NodeName,
                    messageData);
            }
        }

        [Event(InformationalEventId, Level = EventLevel.Informational, Message = "{7}")]
        private void InformationalMessage(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string message)
        {
            // InstanceId from the context is stored in the replicaOrInstanceId slot, so the
            // payload keeps the same shape as the stateful source.
            this.WriteEvent(InformationalEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, message);
        }


        [NonEvent]
        public void WarningMessage(StatelessServiceContext serviceContext, object data)
        {
            if (this.IsEnabled())
            {
                string messageData = data.ToLimitedStringContract();

                this.WarningMessage(
                    serviceContext.ServiceName.ToString(),
                    serviceContext.ServiceTypeName,
                    serviceContext.InstanceId,
                    serviceContext.PartitionId,
                    serviceContext.CodePackageActivationContext.ApplicationName,
                    serviceContext.CodePackageActivationContext.ApplicationTypeName,
                    serviceContext.NodeContext.NodeName,
                    messageData);
            }
        }

        [Event(WarningEventId, Level = EventLevel.Warning, Message = "{7}")]
        private void WarningMessage(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string message)
        {
            this.WriteEvent(WarningEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, message);
        }



        [NonEvent]
        public void ErrorMessage(StatelessServiceContext serviceContext, object data)
        {
            if (this.IsEnabled())
            {
                string messageData = data.ToLimitedStringContract();

                this.ErrorMessage(
                    serviceContext.ServiceName.ToString(),
                    serviceContext.ServiceTypeName,
                    serviceContext.InstanceId,
                    serviceContext.PartitionId,
                    serviceContext.CodePackageActivationContext.ApplicationName,
                    serviceContext.CodePackageActivationContext.ApplicationTypeName,
                    serviceContext.NodeContext.NodeName,
                    messageData);
            }
        }

        [Event(ErrorEventId, Level = EventLevel.Error, Message = "{7}")]
        private void ErrorMessage(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string message)
        {
            this.WriteEvent(ErrorEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, message);
        }


        /// <summary>
        /// Takes a process ID and a type name instead of a context, so it can be logged during host
        /// start-up, before any service instance exists.
        /// </summary>
        [Event(ServiceTypeRegisteredEventId, Level = EventLevel.Informational, Message = "Service host process {0} registered service type {1}", Keywords =
           Keywords.ServiceInitialization)]
        public void ServiceTypeRegistered(int hostProcessId, string serviceType)
        {
            this.WriteEvent(ServiceTypeRegisteredEventId, hostProcessId, serviceType);
        }

        /// <summary>
        /// The failure text goes into the payload only; the message template itself is fixed.
        /// </summary>
        [Event(ServiceHostInitializationFailedEventId, Level = EventLevel.Error, Message = "Service host initialization failed", Keywords =
           Keywords.ServiceInitialization)]
        public void ServiceHostInitializationFailed(string exception)
        {
            this.WriteEvent(ServiceHostInitializationFailedEventId, exception);
        }

        // A pair of events sharing the same name prefix with a "Start"/"Stop" suffix implicitly marks boundaries of an event tracing activity.
        // These activities can be automatically picked up by debugging and profiling tools, which can compute their execution time, child activities,
        // and other statistics.
        [Event(ServiceRequestStartEventId, Level = EventLevel.Informational, Message = "Service request '{0}' started", Keywords =
           Keywords.Requests)]
        public void ServiceRequestStart(string requestTypeName)
        {
            this.WriteEvent(ServiceRequestStartEventId, requestTypeName);
        }

        /// <summary>
        /// The empty default for exception lets a successful request still close its activity with
        /// a Stop event; on failure, callers pass the exception text.
        /// </summary>
        [Event(ServiceRequestStopEventId, Level = EventLevel.Informational, Message = "Service request '{0}' finished", Keywords =
           Keywords.Requests)]
        public void ServiceRequestStop(string requestTypeName, string exception = "")
        {
            this.WriteEvent(ServiceRequestStopEventId, requestTypeName, exception);
        }

        /// <summary>
        /// Each keyword is a separate bit, so masks can combine them; 0x1 | 0x2 = 0x3 enables both
        /// groups.
        /// </summary>
        public static class Keywords
        {
            public const EventKeywords Requests = (EventKeywords)0x1L;
            public const EventKeywords ServiceInitialization = (EventKeywords)0x2L;
        }
    }
}
