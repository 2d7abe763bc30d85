/*
 * Relative API paths for the service manager's cluster tree, bus service start, stop,
 * create-or-update and delete, cron validation, and host service registration, enable and disable
 * calls. Each path exists twice: as a constant usable in attributes and other compile-time
 * contexts, and as a camel-case instance property returning the same constant.
 */
namespace SolviLix.Platform.WebManager.Const
{
	public class BusServicesExplorerApiUrls
	{
		public const string ClusterTree = "api/srvmanager/clustertree";
		/// <summary>
		/// Constants are static and so are left out when an instance is serialized; these instance
		/// properties are what put the paths into the JSON returned from api/settings/urls.
		/// </summary>
		public string clusterTree => ClusterTree;

		public const string StartBusService = "api/srvmanager/startbussvc";
		public string startBusService => StartBusService;

		public const string StopBusService = "api/srvmanager/stopbussvc";
		public string stopBusService => StopBusService;

		public const string CreateOrUpdateBusService = "api/srvmanager/updatebussvc";
		public string createOrUpdateBusService => CreateOrUpdateBusService;

		public const string DeleteBusService = "api/srvmanager/deletebussvc";
		public string deleteBusService => DeleteBusService;

		public const string ValidateCronExpression = "api/srvmanager/validatecron";
		public string validateCronExpression => ValidateCronExpression;

		public const string CreateOrUpdateHostServiceRegistration = "api/srvmanager/updatehostsvc";
		public string createOrUpdateHostServiceRegistration => CreateOrUpdateHostServiceRegistration;

		public const string DeleteHostServiceRegistration = "api/srvmanager/deletehostsvc";
		public string deleteHostServiceRegistration => DeleteHostServiceRegistration;

		public const string EnableHostService = "api/srvmanager/enablehostsvc";
		public string enableHostService => EnableHostService;
		public const string DisableHostService = "api/srvmanager/disablehostsvc";
		public string disableHostService => DisableHostService;
	}
}
