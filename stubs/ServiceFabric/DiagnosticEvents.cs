// STAND-IN: the "Diagnostic Events" view of a Service Fabric local cluster. It shows the events of the
// application's EventSources (names starting with "SolviLix.Platform", Informational and above) on the
// console of the process that hosts the local cluster.
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;

namespace System.Fabric
{
    internal sealed class DiagnosticEvents : EventListener
    {
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name.StartsWith("SolviLix.Platform")) EnableEvents(eventSource, EventLevel.Informational);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            var payload = e.Payload?.ToArray() ?? Array.Empty<object>();
            var text = e.Message == null ? string.Join(" ", payload) : string.Format(CultureInfo.InvariantCulture, e.Message, payload);
            var at = e.PayloadNames?.IndexOf("serviceName") ?? -1;
            Console.WriteLine($"{e.TimeStamp:HH:mm:ss.fff} {e.EventSource.Name} {e.Level} {(at < 0 ? "" : payload[at] + " ")}{text}");
        }
    }
}
