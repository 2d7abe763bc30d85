/*
 * Ensures a version's script files exist on disk and returns require paths that start with the
 * given prefix.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SolviLix.Platform.ScriptRunner.Types
{
	public interface IScriptFilesProvider
	{        
        Task<IEnumerable<string>> GetScriptFilesAsync(string version, string scriptsPathPrefix);
	}
}
