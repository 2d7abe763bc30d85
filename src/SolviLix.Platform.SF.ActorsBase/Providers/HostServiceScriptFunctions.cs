/*
 * Supplies the functions a listening service's script can call on its host. Each property returns
 * a fresh delegate. The four log functions pass the message, with this instance's service context,
 * to the matching level of the stateless script event source and complete with null. Both state
 * functions return faulted tasks, and the descriptor function returns the whole descriptor info as
 * JSON.
 */
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.ScriptRunner.Types;
using Newtonsoft.Json;
using System;
using System.Fabric;
using System.Threading.Tasks;

namespace SolviLix.Platform.SF.ActorsBase.Providers
{
    /// <summary>
    /// Host functions of a listening service's script: logs go to its instance's context; it keeps no state.
    /// </summary>
    public class HostServiceScriptFunctions : IScriptHostFunctions
    {
        private readonly StatelessServiceContext _context;
        private readonly HostServiceDescriptorInfo _scriptInfo;

        public HostServiceScriptFunctions(StatelessServiceContext context, HostServiceDescriptorInfo scriptInfo, string hostFuncs, bool overrideConsole = true)
        {
            _context = context;
            _scriptInfo = scriptInfo;

            // The host functions script text and the console flag are only stored here and exposed
            // through the read-only properties.
            this.HostFunctionsScriptObj = hostFuncs;
            this.OverrideConsole = overrideConsole;
        }

        public string HostFunctionsScriptObj { get; private set; }
        public bool OverrideConsole { get; private set; }


        public Func<dynamic, Task<object>> LogError
        {
            get { return message => Log(PlatformStatelessScriptEventSource.Current.ScriptError, (object)message); }
        }

        public Func<dynamic, Task<object>> LogInfo
        {
            get { return message => Log(PlatformStatelessScriptEventSource.Current.ScriptInfo, (object)message); }
        }

        public Func<dynamic, Task<object>> LogVerbose
        {
            // Only verbose pre-serializes the message, to JSON capped at 30000 characters, so that
            // event source receives a string; the other levels pass the raw object.
            get { return message => Log(PlatformStatelessScriptEventSource.Current.ScriptVerbose, ((object)message).ToLimitedStringContract(30000)); }
        }

        public Func<dynamic, Task<object>> LogWarning
        {
            get { return message => Log(PlatformStatelessScriptEventSource.Current.ScriptWarning, (object)message); }
        }

        public Func<dynamic, Task<object>> SaveState
        {
            get
            {
                // This returns a faulted task instead of throwing, so the error reaches the script
                // when it awaits the call, not when it obtains the function.
                return message => Task.FromException<object>(new NotSupportedException("A listening service is stateless: it can't save state."));
            }
        }

        public Func<dynamic, Task<object>> GetState
        {
            get
            {
                return key => Task.FromException<object>(new NotSupportedException("A listening service is stateless: it has no state to get."));
            }
        }

        public Func<dynamic, Task<object>> GetServiceDescriptor
        {
            get
            {
                return message =>
                {
                    // The argument is ignored; each call serializes the full descriptor info,
                    // including CurrentAppVersion.
                    string retval = JsonConvert.SerializeObject(_scriptInfo);
                    return Task.FromResult<object>(retval);
                };
            }
        }

        private Task<object> Log(Action<StatelessServiceContext, object> log, object message)
        {
            // The logger can be any method taking the context and the message, which lets this one
            // helper serve all four levels.
            log(_context, message);
            return Task.FromResult<object>(null);
        }

    }
}
