/*
 * Compiles script code into an async callable, which the runner invokes with the host functions
 * object.
 */
using System;
using System.Threading.Tasks;

namespace SolviLix.Platform.ScriptRunner.Types
{
	public interface IEdgeNodeEngine
    {
        Func<object, Task<object>> Func(string code);
    }
}
