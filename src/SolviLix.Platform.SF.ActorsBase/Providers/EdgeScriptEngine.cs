/*
 * Adapts IEdgeNodeEngine to EdgeJs by passing the code to Edge.Func and returning its delegate.
 */
using System.Threading.Tasks;
using EdgeJs;
using SolviLix.Platform.ScriptRunner.Types;


namespace SolviLix.Platform.SF.ActorsBase.Providers
{
    public class EdgeScriptEngine : IEdgeNodeEngine
    {
        public System.Func<object, Task<object>> Func(string code)
        {
            return Edge.Func(code);
        }
    }
}
