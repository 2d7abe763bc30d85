/*
 * Writes ETW events about a scheduled script run by an actor, at four levels, through one shared
 * instance. When a listener has enabled the source, each public method gathers the actor service's
 * context and the actor ID. It adds the script's service ID and name from the descriptor and
 * serializes the data object to JSON capped at 4000 characters. All eleven values then go to a
 * private event method that calls WriteEvent. The layout adds those two script fields to the actor
 * source's, so the message sits at index {10}.
 */
using System.Diagnostics.Tracing;
using System.Threading.Tasks;

using Microsoft.ServiceFabric.Actors.Runtime;
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Services;


namespace SolviLix.Platform.SF.ActorsBase
{
    /// <summary>
    /// Listeners enable the source by this name; it differs from the actor source's name, so the
    /// two can be collected separately.
    /// </summary>
    [EventSource(Name= EventSourceName)]
    public class PlatformScheduledScriptEventSource : EventSource
    {
        private const string EventSourceName = "SolviLix.Platform.ScheduledScriptEvents";
        /// <summary>
        /// Every caller logs through this one shared instance.
        /// </summary>
        public static readonly PlatformScheduledScriptEventSource Current = new PlatformScheduledScriptEventSource();

        /// <summary>
        /// IDs 301-304 rise with severity, whereas the actor source's 102-105 fall. Each must be
        /// unique within this source and equal the ID in its method's Event attribute.
        /// </summary>
        const int VerboseEventId = 301;
        const int InformationalEventId = 302;
        const int WarningEventId = 303;
        const int ErrorEventId = 304;

        static PlatformScheduledScriptEventSource()
        {
            // A workaround for the problem where ETW activities do not get tracked until Tasks infrastructure is initialized. 
            // This problem will be fixed in .NET Framework 4.6.2.
            Task.Run(() => { });
        }

        // Instance constructor is private to enforce singleton semantics
        private PlatformScheduledScriptEventSource() : base() { }

        /// <summary>
        /// NonEvent stops EventSource from registering this public overload as an event of its own.
        /// </summary>
        [NonEvent]
        public void ScriptVerbose(Actor actor, ServiceDescriptorInfo script, object data)
        {
            // Checked first, so the context walk and JSON serialization cost nothing when no
            // session is listening.
            if (this.IsEnabled())
            {
                // A null script or descriptor gives null service ID and name fields rather than an
                // exception, but the actor itself must not be null. Unlike the actor source,
                // verbose data is serialized and capped here too.
                this.ScriptVerbose(
                    actor.ActorService.Context.ServiceName.ToString(),
                    actor.ActorService.Context.ServiceTypeName,
                    actor.ActorService.Context.ReplicaId,
                    actor.ActorService.Context.PartitionId,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationName,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationTypeName,
                    actor.ActorService.Context.NodeContext.NodeName,
                    actor.Id.ToString(),
                    script?.Descriptor?.ServiceID,
                    script?.Descriptor?.ServiceName,
                    data.ToLimitedStringContract());
            }
        }

        /// <summary>
        /// {10} renders only the message; the service ID and script service name sit at indexes 8
        /// and 9 as structured fields.
        /// </summary>
        [Event(VerboseEventId, Level = EventLevel.Verbose, Message = "{10}")]
        private void ScriptVerbose(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string actorId, string serviceID, string scriptServiceName, string message)
        {
            // Argument order and types must match the parameter list exactly, since EventSource
            // builds the payload schema from the signature and maps WriteEvent values to it by
            // position; eleven mixed-type arguments go through the object-array overload.
            this.WriteEvent(VerboseEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, actorId, serviceID, scriptServiceName, message);
        }

        [NonEvent]
        public void ScriptInfo(Actor actor, ServiceDescriptorInfo script, object data)
        {
            if (this.IsEnabled())
            {
                // A 5000-character JSON payload is cut to its first 4000 characters here; anything
                // shorter passes through whole.
                string messageData = data.ToLimitedStringContract();

                this.ScriptInfo(
                    actor.ActorService.Context.ServiceName.ToString(),
                    actor.ActorService.Context.ServiceTypeName,
                    actor.ActorService.Context.ReplicaId,
                    actor.ActorService.Context.PartitionId,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationName,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationTypeName,
                    actor.ActorService.Context.NodeContext.NodeName,
                    actor.Id.ToString(),
                    script?.Descriptor?.ServiceID,
                    script?.Descriptor?.ServiceName,
                    messageData);
            }
        }

        [Event(InformationalEventId, Level = EventLevel.Informational, Message = "{10}")]
        private void ScriptInfo(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string actorId, string serviceID, string scriptServiceName, string message)
        {
            this.WriteEvent(InformationalEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, actorId, serviceID, scriptServiceName, message);
        }

        [NonEvent]
        public void ScriptWarning(Actor actor, ServiceDescriptorInfo script, object data)
        {
            if (this.IsEnabled())
            {
                string messageData = data.ToLimitedStringContract();

                this.ScriptWarning(
                    actor.ActorService.Context.ServiceName.ToString(),
                    actor.ActorService.Context.ServiceTypeName,
                    actor.ActorService.Context.ReplicaId,
                    actor.ActorService.Context.PartitionId,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationName,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationTypeName,
                    actor.ActorService.Context.NodeContext.NodeName,
                    actor.Id.ToString(),
                    script?.Descriptor?.ServiceID,
                    script?.Descriptor?.ServiceName,
                    messageData);
            }
        }

        [Event(WarningEventId, Level = EventLevel.Warning, Message = "{10}")]
        private void ScriptWarning(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string actorId, string serviceID, string scriptServiceName, string message)
        {
            this.WriteEvent(WarningEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, actorId, serviceID, scriptServiceName, message);
        }

        /// <summary>
        /// This follows the same flow as the other levels; only the level and ID 304 differ, so a
        /// listener can pick out script errors by ID alone.
        /// </summary>
        [NonEvent]
        public void ScriptError(Actor actor, ServiceDescriptorInfo script, object data)
        {
            if (this.IsEnabled())
            {
                string messageData = data.ToLimitedStringContract();

                this.ScriptError(
                    actor.ActorService.Context.ServiceName.ToString(),
                    actor.ActorService.Context.ServiceTypeName,
                    actor.ActorService.Context.ReplicaId,
                    actor.ActorService.Context.PartitionId,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationName,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationTypeName,
                    actor.ActorService.Context.NodeContext.NodeName,
                    actor.Id.ToString(),
                    script?.Descriptor?.ServiceID,
                    script?.Descriptor?.ServiceName,
                    messageData);
            }
        }

        [Event(ErrorEventId, Level = EventLevel.Error, Message = "{10}")]
        private void ScriptError(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string actorId, string serviceID, string scriptServiceName, string message)
        {
            this.WriteEvent(ErrorEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, actorId, serviceID, scriptServiceName, message);
        }
    }
}
