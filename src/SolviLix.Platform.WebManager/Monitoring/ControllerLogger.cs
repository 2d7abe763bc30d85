/*
 * Writes controller log entries through ILogger, each tagged with the calling controller's type
 * name, member, line and file. The four methods differ only in log level and in how the payload
 * becomes text.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using SolviLix.Platform.Common;

namespace SolviLix.Platform.WebManager.Monitoring
{
	public class ControllerLogger : IControllerLogger
	{
		private const string Template = "{Controller}.{Member} (line {Line} of {File}): {Data}";

		private readonly ILogger<ControllerLogger> _logger;

		public ControllerLogger(ILogger<ControllerLogger> logger)
		{
			_logger = logger;
		}

		public void LogError(object data, Exception ex, Controller caller, string callerMemberName = "", int callerLineNumber = 0, string callerFilePath = "")
		{
			_logger.LogError(ex, Template, caller?.GetType().Name, callerMemberName, callerLineNumber, callerFilePath, data.ToLimitedStringContract());
		}

		public void LogWarning(object data, Controller caller, string callerMemberName = "", int callerLineNumber = 0, string callerFilePath = "")
		{
			_logger.LogWarning(Template, caller?.GetType().Name, callerMemberName, callerLineNumber, callerFilePath, data.ToLimitedStringContract());
		}

		public void LogInfo(object data, Controller caller, string callerMemberName = "", int callerLineNumber = 0, string callerFilePath = "")
		{
			_logger.LogInformation(Template, caller?.GetType().Name, callerMemberName, callerLineNumber, callerFilePath, data.ToLimitedStringContract());
		}

		/// <summary>
		/// Logs at Debug and passes the message as is, without ToLimitedStringContract.
		/// </summary>
		public void LogVerbose(string message, Controller caller, string callerMemberName = "", int callerLineNumber = 0, string callerFilePath = "")
		{
			_logger.LogDebug(Template, caller?.GetType().Name, callerMemberName, callerLineNumber, callerFilePath, message);
		}
	}
}
