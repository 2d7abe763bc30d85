/*
 * Logging contract for controllers at error, warning, info and verbose levels. Each call passes
 * the payload and the calling controller. The member name, line number and file path are filled in
 * at the call site through caller-info attributes, so callers leave them out.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc;

namespace SolviLix.Platform.WebManager.Monitoring
{
    public interface IControllerLogger
	{
		void LogError(object data, Exception ex, Controller caller, 
							[CallerMemberName] string callerMemberName = "",
						 	[CallerLineNumber] int callerLineNumber = 0, 
						 	[CallerFilePath] string callerFilePath = "");

		void LogWarning(object data, Controller caller,
							[CallerMemberName] string callerMemberName = "",
							[CallerLineNumber] int callerLineNumber = 0,
							[CallerFilePath] string callerFilePath = "");

		void LogInfo(object data, Controller caller,
							[CallerMemberName] string callerMemberName = "",
							[CallerLineNumber] int callerLineNumber = 0,
							[CallerFilePath] string callerFilePath = "");

		void LogVerbose(string message, Controller caller,
							[CallerMemberName] string callerMemberName = "",
							[CallerLineNumber] int callerLineNumber = 0,
							[CallerFilePath] string callerFilePath = "");
    }
}
