/*
 * Client and tenant identifiers that the settings endpoint returns unchanged.
 */
namespace SolviLix.Platform.WebManager.Contract
{
	public class PlatformAuthSettings
	{
		public string ClientID { get; set; }
		public string TenantID { get; set; }
	}
}
