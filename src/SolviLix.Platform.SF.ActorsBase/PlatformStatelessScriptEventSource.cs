/*
 * Writes trace events for scripts run inside a Service Fabric stateless service, through one
 * shared EventSource instance reached via Current. Each public Script* method takes a
 * StatelessServiceContext and any object and checks IsEnabled. It then turns the object into text
 * with ToLimitedStringContract. The flattened context fields and that text go to the private
 * [Event] overload of the same name and level, which calls WriteEvent. Unlike the service event
 * sources, all four public methods here take an object, verbose included, and the class has no
 * registration or request events.
 */
using System.Diagnostics.Tracing;

using System.Threading.Tasks;

using System.Fabric;
using SolviLix.Platform.Common;


namespace SolviLix.Platform.SF.ActorsBase
{
    /// <summary>
    /// This source has its own name, so script events can be collected apart from the service event
    /// sources.
    /// </summary>
    [EventSource(Name= EventSourceName)]
    public class PlatformStatelessScriptEventSource : EventSource
    {
        private const string EventSourceName = "SolviLix.Platform.ListeningScriptEvents";
        public static readonly PlatformStatelessScriptEventSource Current = new PlatformStatelessScriptEventSource();

        /// <summary>
        /// IDs 201 to 204 run from verbose up to error and do not overlap the service sources' IDs.
        /// Each one must match its [Event] attribute and its WriteEvent call.
        /// </summary>
        const int VerboseEventId = 201;
        const int InformationalEventId = 202;
        const int WarningEventId = 203;
        const int ErrorEventId = 204;

        static PlatformStatelessScriptEventSource()
        {
            // A workaround for the problem where ETW activities do not get tracked until Tasks infrastructure is initialized. 
            // This problem will be fixed in .NET Framework 4.6.2.
            Task.Run(() => { });
        }

        // Instance constructor is private to enforce singleton semantics
        private PlatformStatelessScriptEventSource() : base() { }

        /// <summary>
        /// [NonEvent] keeps this wrapper out of the manifest. The object is converted inside the
        /// call arguments, but only after IsEnabled passes.
        /// </summary>
        [NonEvent]
        public void ScriptVerbose(StatelessServiceContext serviceContext, object data)
        {
            if (this.IsEnabled())
            {
                this.ScriptVerbose(
                    serviceContext.ServiceName.ToString(),
                    serviceContext.ServiceTypeName,
                    serviceContext.InstanceId ,
                    serviceContext.PartitionId,
                    serviceContext.CodePackageActivationContext.ApplicationName,
                    serviceContext.CodePackageActivationContext.ApplicationTypeName,
                    serviceContext.NodeContext.NodeName,
                    data.ToLimitedStringContract());
            }
        }

        /// <summary>
        /// The stateless context supplies InstanceId in the replicaOrInstanceId slot, so script
        /// events have the same eight-field payload as the stateful service source.
        /// </summary>
        [Event(VerboseEventId, Level = EventLevel.Verbose, Message = "{7}")]
        private void ScriptVerbose(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string message)
        {
            // Arguments must follow the parameter order above exactly, since EventSource records
            // payload fields by position.
            this.WriteEvent(VerboseEventId, 
                serviceName, 
                serviceTypeName, 
                replicaOrInstanceId, 
                partitionId, 
                applicationName, 
                applicationTypeName, 
                nodeName,
                message);
        }

        [NonEvent]
        public void ScriptInfo(StatelessServiceContext serviceContext, object data)
        {
            if (this.IsEnabled())
            {
                string messageData = data.ToLimitedStringContract();

                this.ScriptInfo(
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

        /// <summary>
        /// Message "{7}" renders only the text; the service, partition and node fields stay in the
        /// payload for filtering.
        /// </summary>
        [Event(InformationalEventId, 
                Level = EventLevel.Informational, 
                Message = "{7}")]
        private void ScriptInfo(
            string serviceName, 
            string serviceTypeName, 
            long replicaOrInstanceId, 
            System.Guid partitionId, 
            string applicationName, 
            string applicationTypeName, 
            string nodeName, 
            string message)
        {
            this.WriteEvent(InformationalEventId,
                serviceName,
                serviceTypeName,
                replicaOrInstanceId,
                partitionId,
                applicationName,
                applicationTypeName,
                nodeName,
                message);
        }

        [NonEvent]
        public void ScriptWarning(StatelessServiceContext serviceContext, object data)
        {
            if (this.IsEnabled())
            {
                string messageData = data.ToLimitedStringContract();

                this.ScriptWarning(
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
        private void ScriptWarning(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string message)
        {
            // Same layout as the other levels; only the event ID and level differ, so a listener
            // can tell the severities apart by ID.
            this.WriteEvent(WarningEventId,
                serviceName,
                serviceTypeName,
                replicaOrInstanceId,
                partitionId,
                applicationName,
                applicationTypeName,
                nodeName,
                message);
        }


        [NonEvent]
        public void ScriptError(StatelessServiceContext serviceContext, object data)
        {
            if (this.IsEnabled())
            {
                string messageData = data.ToLimitedStringContract();

                this.ScriptError(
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

        /// <summary>
        /// Error level means this event is still recorded when a listener enables only errors,
        /// while the verbose and informational script events are dropped.
        /// </summary>
        [Event(ErrorEventId, Level = EventLevel.Error, Message = "{7}")]
        private void ScriptError(string serviceName, 
            string serviceTypeName, 
            long replicaOrInstanceId, 
            System.Guid partitionId, 
            string applicationName, 
            string applicationTypeName, 
            string nodeName,
            string message)
        {
            this.WriteEvent(ErrorEventId,
                serviceName,
                serviceTypeName,
                replicaOrInstanceId,
                partitionId,
                applicationName,
                applicationTypeName,
                nodeName,
                message);
        }




        /// <summary>
        /// These use the same bit values as the service sources' keywords. No event in this class
        /// declares a keyword, so its events pass any keyword mask and are filtered by level only.
        /// </summary>
        public static class Keywords
        {
            public const EventKeywords Requests = (EventKeywords)1L;
            public const EventKeywords ServiceInitialization = (EventKeywords)2L;
        }
    }
}
