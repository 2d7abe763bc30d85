using System;
using System.Threading.Tasks;

namespace SolviLix.Platform.ScriptRunner.Types
{
	/// <summary>
	/// This object is passed into the compiled script, so each delegate must be callable from it.
	/// </summary>
	public interface IScriptHostFunctions
	{
		/// <summary>
		/// Must contain "//[ExternalScript]", where the runner inserts the script body.
		/// </summary>
		string HostFunctionsScriptObj { get; }
		bool OverrideConsole { get; }
		/// <summary>
		/// Logs message with Verbose level.
		/// </summary>
		Func<object, Task<object>> LogVerbose { get; }
		/// <summary>
		/// Logs message with Information level.
		/// </summary>
		Func<object, Task<object>> LogInfo { get; }
		/// <summary>
		/// Logs message with Warning level.
		/// </summary>
		Func<object, Task<object>> LogWarning { get; }
		/// <summary>
		/// Logs message with Error level.
		/// </summary>
		Func<object, Task<object>> LogError { get; }
		/// <summary>
		/// Saves state of stateful services.
		/// </summary>
		Func<object, Task<object>> SaveState { get; }
		/// <summary>
		/// Gets stateful service state.
		/// </summary>
		Func<object, Task<object>> GetState { get; }
		Func<object, Task<object>> GetServiceDescriptor { get; }
	}
}
