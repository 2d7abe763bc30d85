/*
 * Static helpers that read string actor IDs, split Service Fabric URLs of the form
 * fabric:/App/Service into the application URL and the service type name, and build a service URI
 * from an actor ID.
 */
using Microsoft.ServiceFabric.Actors;

using SolviLix.Platform.Base.Types.Exceptions;
using SolviLix.Platform.Base.Types.Nodes;


namespace SolviLix.Platform.SF.ActorsBase
{
    public static class Utils
    {
        /// <summary>
        /// Only string-kind ActorIds are accepted; Long or Guid IDs throw ArgumentException instead
        /// of being formatted.
        /// </summary>
        public static string ToActorStringPointer(this ActorId actorID)
        {
            if (actorID == null)
            {
                throw new System.ArgumentNullException(nameof(actorID));
            }
            if (actorID.Kind != ActorIdKind.String)
            {
                throw new System.ArgumentException($"SolviLix: ActorId.ToActorGuidPointer method reported invalid ActorId kind {actorID.Kind}");
            }
            return actorID.GetStringId();
        }



        // Example of input: "fabric:/SolviLix.Platform.SF/WebService", "fabric:/SolviLix.Platform.SF/WebService/Service1"
        // Example of output: "Service1"
        public static string GetServiceTypeName(string appUrl, string serviceUrl)
        {
            if (string.IsNullOrWhiteSpace(appUrl))
            {
                throw new System.ArgumentNullException(nameof(appUrl));
            }

            if (string.IsNullOrWhiteSpace(serviceUrl))
            {
                throw new System.ArgumentNullException(nameof(serviceUrl));
            }


            // Checking for the trailing slash stops a sibling such as .../WebServiceX from passing
            // as a child of .../WebService.
            if (!serviceUrl.StartsWith(appUrl + "/"))
            {
                throw new SolviLixGeneralException("Inconsistent URLs - app: '" + appUrl + "', service: '" + serviceUrl +"'");   
            }
            // This skips the application URL and its slash. In the example, appUrl has 39
            // characters, so Substring(40) yields "Service1"; a serviceUrl equal to appUrl plus
            // "/" yields an empty string.
            return serviceUrl.Substring(appUrl.Length + 1);
        }

        // Example of input: "fabric:/SolviLix.Platform.SF/WebService/Service1"
        // Example of output: "Service1"
        public static string GetServiceTypeName(string serviceUrl)
        {
            if (string.IsNullOrWhiteSpace(serviceUrl))
            {
                throw new System.ArgumentNullException(nameof(serviceUrl));
            }
            // With no slash, LastIndexOf returns -1 and Substring(0) returns the whole string. A
            // trailing slash yields an empty string.
            int index = serviceUrl.LastIndexOf("/");
            return serviceUrl.Substring(index + 1);
        }

        // Example of input: "fabric:/SolviLix.Platform.SF/WebService/Service1"
        // Example of output: "fabric:/SolviLix.Platform.SF/WebService"
        public static string GetAppUrl(string serviceUrl)
        {
            if (string.IsNullOrWhiteSpace(serviceUrl))
            {
                throw new System.ArgumentNullException(nameof(serviceUrl));
            }
            // Keeps everything before the last slash. For a URL with no slash, the index is -1 and
            // Substring throws ArgumentOutOfRangeException.
            int index = serviceUrl.LastIndexOf("/");
            return serviceUrl.Substring(0, index);
        }



        // Example of input: "fabric:/SolviLix.Platform.SF/WebService", "LocalComCollg::0::MyActos::MyActors.MyActor1::333"
        // Example of output: "fabric:/SolviLix.Platform.SF/WebService/Service1"
        public static System.Uri GetServiceUri(string appUrl, string actorID)
        {
            // NodePointer parses the actor ID, and only its Service part is appended to appUrl.
            // The Uri constructor throws UriFormatException if the joined text is not a valid URI.
            NodePointer pointer = new NodePointer(actorID);
            return new System.Uri(appUrl + "/" + pointer.Service);
        }
    }


}
