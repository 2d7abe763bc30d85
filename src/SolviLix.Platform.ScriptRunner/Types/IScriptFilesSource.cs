/*
 * Supplies every script file to write; a null or empty list means nothing is loaded.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SolviLix.Platform.ScriptRunner.Types
{
	public interface IScriptFilesSource
    {
		Task<List<FileContent>> GetScriptFilesAsync();
	}
}
