/*
 * Version and instrumentation key that the settings endpoint returns unchanged.
 */
namespace SolviLix.Platform.WebManager.Contract
{
	public class PlatformMonitoringSettings
	{
		public string Version { get; set; }
		public string AiInstrumentationKey { get; set; }
	}
}
