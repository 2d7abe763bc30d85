/*
 * Runs a script after requiring the listed files and returns its result as text, or null.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SolviLix.Platform.ScriptRunner.Types
{
	public interface IEdgeScriptRunner
    {
		Task<string> ExecuteScriptAsync(IEnumerable<string> requireFiles, string script);
	}
}
