/*
 * Writes actor-scoped ETW events at four levels through one shared instance. Each public method
 * takes the actor, and only when a listener has enabled the source does it read the actor
 * service's context and the actor ID. That context is the service name and type, replica,
 * partition, application name and type, and node. The values go with the message to a private
 * event method that calls WriteEvent. Info, warning and error accept any object and serialize it
 * to JSON capped at 4000 characters, while verbose takes a ready string. All four levels share one
 * payload layout, so one listener schema reads them all.
 */
using System.Diagnostics.Tracing;
using System.Threading.Tasks;

using Microsoft.ServiceFabric.Actors.Runtime;
using SolviLix.Platform.Common;


namespace SolviLix.Platform.SF.ActorsBase
{
    /// <summary>
    /// Listeners select the source by this name, so a change must be matched wherever the source is
    /// enabled.
    /// </summary>
    [EventSource(Name= EventSourceName)]
    public class PlatformActorEventSource : EventSource
    {
        private const string EventSourceName = "SolviLix.Platform.Actor";
        /// <summary>
        /// Every caller logs through this one instance.
        /// </summary>
        public static readonly PlatformActorEventSource Current = new PlatformActorEventSource();

        /// <summary>
        /// Each ID must be unique within the source and equal the ID in the Event attribute of the
        /// method that writes it; these four are distinct from the scheduled-script source's
        /// 301-304.
        /// </summary>
        const int VerboseEventId = 105;
        const int InformationalEventId = 104;
        const int WarningEventId = 103;
        const int ErrorEventId = 102;

        static PlatformActorEventSource()
        {
            // A workaround for the problem where ETW activities do not get tracked until Tasks infrastructure is initialized. 
            // This problem will be fixed in .NET Framework 4.6.2.
            Task.Run(() => { });
        }

        // Instance constructor is private to enforce singleton semantics
        private PlatformActorEventSource() : base() { }

        /// <summary>
        /// NonEvent keeps this public overload out of the event manifest, since EventSource
        /// otherwise treats public methods as events.
        /// </summary>
        [NonEvent]
        public void VerboseMessage(Actor actor, string message)
        {
            // The guard skips walking the context and formatting anything when no session is
            // listening.
            if (this.IsEnabled())
            {
                // Unlike the other levels, the message string passes through as given, with no
                // JSON serialization and no length cap.
                this.VerboseMessage(
                    actor.ActorService.Context.ServiceName.ToString(),
                    actor.ActorService.Context.ServiceTypeName,
                    actor.ActorService.Context.ReplicaId,
                    actor.ActorService.Context.PartitionId,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationName,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationTypeName,
                    actor.ActorService.Context.NodeContext.NodeName,
                    actor.Id.ToString(),
                    message);
            }
        }

        /// <summary>
        /// {8} is the ninth payload field, the message, so the rendered text shows just the message
        /// while the context fields stay as structured payload.
        /// </summary>
        [Event(VerboseEventId, Level = EventLevel.Verbose, Message = "{8}")]
        private void VerboseMessage(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string actorId, string message)
        {
            // The WriteEvent arguments must follow the method's parameters in order and type,
            // because EventSource maps them by position to the schema it builds from this
            // signature.
            this.WriteEvent(VerboseEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, actorId, message);
        }

        [NonEvent]
        public void InfoMessage(Actor actor, object data)
        {
            if (this.IsEnabled())
            {
                // The data is serialized and cut to 4000 characters; a plain string becomes a
                // quoted JSON string, and a null object becomes the text null.
                string messageData = data.ToLimitedStringContract();

                this.InformationalMessage(
                    actor.ActorService.Context.ServiceName.ToString(),
                    actor.ActorService.Context.ServiceTypeName,
                    actor.ActorService.Context.ReplicaId,
                    actor.ActorService.Context.PartitionId,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationName,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationTypeName,
                    actor.ActorService.Context.NodeContext.NodeName,
                    actor.Id.ToString(),
                    messageData);
            }
        }

        [Event(InformationalEventId, Level = EventLevel.Informational, Message = "{8}")]
        private void InformationalMessage(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string actorId, string message)
        {
            this.WriteEvent(InformationalEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, actorId, message);
        }

        [NonEvent]
        public void WarningMessage(Actor actor, object data)
        {
            if (this.IsEnabled())
            {
                // This uses the same capped serialization as the informational level, so a warning
                // payload over 4000 characters is truncated the same way.
                string messageData = data.ToLimitedStringContract();

                this.WarningMessage(
                    actor.ActorService.Context.ServiceName.ToString(),
                    actor.ActorService.Context.ServiceTypeName,
                    actor.ActorService.Context.ReplicaId,
                    actor.ActorService.Context.PartitionId,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationName,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationTypeName,
                    actor.ActorService.Context.NodeContext.NodeName,
                    actor.Id.ToString(),
                    messageData);
            }
        }

        [Event(WarningEventId, Level = EventLevel.Warning, Message = "{8}")]
        private void WarningMessage(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string actorId, string message)
        {
            this.WriteEvent(WarningEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, actorId, message);
        }

        [NonEvent]
        public void ErrorMessage(Actor actor, object data)
        {
            if (this.IsEnabled())
            {
                string messageData = data.ToLimitedStringContract();

                // The actor must not be null: each context field is read through it, so a null
                // actor throws before any event is written.
                this.ErrorMessage(
                    actor.ActorService.Context.ServiceName.ToString(),
                    actor.ActorService.Context.ServiceTypeName,
                    actor.ActorService.Context.ReplicaId,
                    actor.ActorService.Context.PartitionId,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationName,
                    actor.ActorService.Context.CodePackageActivationContext.ApplicationTypeName,
                    actor.ActorService.Context.NodeContext.NodeName,
                    actor.Id.ToString(),
                    messageData);
            }
        }

        [Event(ErrorEventId, Level = EventLevel.Error, Message = "{8}")]
        private void ErrorMessage(string serviceName, string serviceTypeName, long replicaOrInstanceId, System.Guid partitionId, string applicationName, string applicationTypeName, string nodeName, string actorId, string message)
        {
            this.WriteEvent(ErrorEventId, serviceName, serviceTypeName, replicaOrInstanceId, partitionId, applicationName, applicationTypeName, nodeName, actorId, message);
        }
    }
}
