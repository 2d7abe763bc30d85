using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using SolviLix.Platform.ScriptRunner.Types;

namespace SolviLix.Platform.ScriptRunner
{
    public class EdgeScriptRunner : IEdgeScriptRunner
    {
        private const string ScriptFuncName = "Func3e0d332a149869d7916700442d88c";

		private readonly IEdgeNodeEngine _nodeEngine;
		private readonly IScriptHostFunctions _hostFunctions;

		public EdgeScriptRunner(IEdgeNodeEngine nodeEngine, IScriptHostFunctions hostFunctions)
		{
			_nodeEngine = nodeEngine;
			_hostFunctions = hostFunctions;
		}

		/// <summary>
		/// Require lines come first, then the host template with every "//[ExternalScript]" marker
		/// replaced by the script. If the marker is absent, the script is left out.
		/// </summary>
		public async Task<string> ExecuteScriptAsync(IEnumerable<string> requireFiles, string script)
		{
			var requireStatements = "";
			// Null or empty requireFiles adds no require lines. Each path is quoted verbatim, so
			// "a.js" gives require('a.js');.
			if (requireFiles?.Any() ?? false)
				requireStatements = requireFiles.Aggregate("", (res, next) => res + $"require('{next}');\r\n");

			// 1. script code embedded into initialization function
			var hostFuncScriptObj = _hostFunctions.HostFunctionsScriptObj.Replace("//[ExternalScript]", script);

			// 2. script files are added as JavaScript 'require'
			var execScript = $"{requireStatements}\r\n{hostFuncScriptObj}";

			// 3. script is supplied to instance of Edge.Net engine
			var func = _nodeEngine.Func(execScript);

			// 4. script executed with host functions as 'this' object
			var funcRes = await func(_hostFunctions);

			// A null script result is returned as null.
			return funcRes?.ToString();
		}
	}
}
