/*
 * Configures the web manager's ASP.NET Core services and request pipeline. It registers the
 * settings objects and a logger as singletons, sets up JWT bearer authentication, and adds the
 * controllers from this assembly.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using SolviLix.Platform.Client;
using SolviLix.Platform.WebManager.Contract;
using SolviLix.Platform.WebManager.Monitoring;

namespace SolviLix.Platform.WebManager
{
	public class Startup
	{
		public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		public IConfiguration Configuration { get; }

		public void ConfigureServices(IServiceCollection services)
		{
			var authConfig = Configuration.GetSection("PlatformAuth").Get<PlatformAuthSettings>();
			services.AddSingleton(authConfig);
			services.AddSingleton(Configuration.GetSection("Monitoring").Get<PlatformMonitoringSettings>());
			services.AddSingleton<BusServicesClientProxy>();
			services.AddSingleton<IControllerLogger, ControllerLogger>();

			services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
				.AddJwtBearer(options =>
				{
					// An explicit PlatformAuth:Authority wins; otherwise the Microsoft identity
					// platform v2.0 endpoint of the configured tenant is used. Metadata must come
					// over HTTPS unless RequireHttpsMetadata is set to false.
					options.Authority = Configuration["PlatformAuth:Authority"] ?? $"https://login.microsoftonline.com/{authConfig.TenantID}/v2.0";
					options.Audience = authConfig.ClientID;
					options.RequireHttpsMetadata = Configuration.GetValue("PlatformAuth:RequireHttpsMetadata", true);
				});

			services.AddControllers().AddApplicationPart(typeof(Startup).Assembly);
		}

		public void Configure(IApplicationBuilder app)
		{
			// Authentication must come after routing and before authorization, so the user is
			// known when endpoint policies are checked.
			app.UseRouting();
			app.UseAuthentication();
			app.UseAuthorization();
			app.UseEndpoints(endpoints => endpoints.MapControllers());
		}
	}
}
