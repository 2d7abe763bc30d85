/*
 * Serves a liveness ping and the client bootstrap settings: API paths, auth identifiers,
 * monitoring settings and the text of a script type declaration file.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NCrontab;

using SolviLix.Platform.Client;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.WebManager.Const;
using SolviLix.Platform.WebManager.Contract;
using SolviLix.Platform.WebManager.Monitoring;

namespace SolviLix.Platform.WebManager.Controllers
{
	/// <summary>
	/// An empty controller route means each action's route attribute gives its full path.
	/// </summary>
	[Route("")]
	public class SettingsController : Controller
	{
		readonly PlatformAuthSettings _authConfig;
		readonly BusServicesClientProxy _srvClient;
		readonly IControllerLogger _logger;
		readonly ScriptTypeDefinitions _scriptTypes;
		public SettingsController(PlatformAuthSettings authConfig, 
									BusServicesClientProxy srvClient,
									PlatformMonitoringSettings monitoring,
									IControllerLogger logger)
		{
			_authConfig = authConfig;
			_srvClient = srvClient;
			_logger = logger;
			_monitoring = monitoring;
			// The file is read from the working directory in the constructor, so each controller
			// construction reads it again, and a missing file makes construction and the request
			// fail.
			var srcpath = Path.Combine(Directory.GetCurrentDirectory(), "ScriptObjectFuncs.d.ts");
			_scriptTypes = new ScriptTypeDefinitions() { ActorsHostFuncsDefs = System.IO.File.ReadAllText(srcpath) };
		}

		[Route("api/ping")]
		[HttpGet]
		public string Get(int id)
		{
			// Current UTC time in the round-trip "o" format, which keeps fractional seconds and
			// ends with the Z marker.
			return DateTime.UtcNow.ToString("o");
		}

		readonly PlatformMonitoringSettings _monitoring;
		[Route("api/settings/urls")]
		[HttpGet]
		public PlatformSettingsResponse Urls()
		{
			// A fresh paths object per call; only its camel-case properties reach the serialized
			// output.
			return new PlatformSettingsResponse()
			{
				Urls = new BusServicesExplorerApiUrls(),
				PlatformAuth = _authConfig,
				ScriptTypes = _scriptTypes,
				Monitoring = _monitoring
			};
		}
	}
}
