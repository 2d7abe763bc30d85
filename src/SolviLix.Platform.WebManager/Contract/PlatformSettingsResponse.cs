/*
 * Body of api/settings/urls, bundling the API paths, auth and monitoring settings, and the script
 * type declarations read by the settings controller.
 */
using SolviLix.Platform.WebManager.Const;

namespace SolviLix.Platform.WebManager.Contract
{
	public class PlatformSettingsResponse
	{
		public BusServicesExplorerApiUrls Urls { get; set; }
		public PlatformAuthSettings PlatformAuth { get; set; }
		public ScriptTypeDefinitions ScriptTypes { get; set; }
		public PlatformMonitoringSettings Monitoring { get; set; }
	}
	
	public class ScriptTypeDefinitions
	{ 
		public string ActorsHostFuncsDefs { get; set; }	
	}
}
