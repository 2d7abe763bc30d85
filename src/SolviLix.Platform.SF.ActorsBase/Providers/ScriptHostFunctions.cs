/*
 * Provides host callbacks to a script run by an actor: logging at four levels, reading and writing
 * string values in the actor's state, and returning the script's descriptor as JSON. Each property
 * builds a new delegate that takes a dynamic argument and returns Task<object>. The delegates are
 * bound to the actor and descriptor passed to the constructor, and the logging ones return a null
 * result. HostFunctionsScriptObj and OverrideConsole are only stored for callers to read.
 */
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.ScriptRunner.Types;
using Microsoft.ServiceFabric.Actors.Runtime;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace SolviLix.Platform.SF.ActorsBase.Providers
{
    public class ScriptHostFunctions : IScriptHostFunctions
    {
        private readonly Actor _actor;
        private readonly ServiceDescriptorInfo _scriptInfo;

        public ScriptHostFunctions(Actor actor, ServiceDescriptorInfo scriptInfo, string hostFuncs, bool overrideConsole = true)
        {
            _actor = actor;
            _scriptInfo = scriptInfo;

            this.HostFunctionsScriptObj = hostFuncs;
            this.OverrideConsole = overrideConsole;
        }

        public string HostFunctionsScriptObj { get; private set; }
        public bool OverrideConsole { get; private set; }


        public Func<dynamic, Task<object>> LogError
        {
            get
            {
                return message =>
                {
                    PlatformScheduledScriptEventSource.Current.ScriptError(_actor, _scriptInfo, message);
                    return Task.FromResult<object>(null);
                };
            }
        }


        public Func<dynamic, Task<object>> LogInfo
        {
            get
            {
                return message =>
                {
                    PlatformScheduledScriptEventSource.Current.ScriptInfo(_actor, _scriptInfo, message);
                    return Task.FromResult<object>(null);
                };
            }
        }

        public Func<dynamic, Task<object>> LogVerbose
        {
            get
            {
                return message =>
                {
                    // Only verbose messages pass through ToLimitedStringContract(30000) before
                    // logging; the other levels log the message unchanged.
                    PlatformScheduledScriptEventSource.Current.ScriptVerbose(_actor, _scriptInfo, ((object)message).ToLimitedStringContract(30000));
                    return Task.FromResult<object>(null);
                };
            }
        }

        public Func<dynamic, Task<object>> LogWarning
        {
            get
            {
                return message =>
                {
                    PlatformScheduledScriptEventSource.Current.ScriptWarning(_actor, _scriptInfo, message);
                    return Task.FromResult<object>(null);
                };
            }
        }

        public Func<dynamic, Task<object>> SaveState
        {
            get
            {
                return async message =>
                {
                    // The message must be indexable by "key" and "value"; "as string" turns
                    // non-string values into null instead of throwing.
                    string key = message["key"] as string;
                    string val = message["value"] as string;

                    // The update factory ignores the old value and stores val, and the stored
                    // value is returned to the script.
                    return await _actor.StateManager.AddOrUpdateStateAsync(key, val, (k, v) => val);
                };
            }
        }

        public Func<dynamic, Task<object>> GetState
        {
            get
            {
                return async key =>
                {
                    // GetStateAsync throws KeyNotFoundException when the key has never been saved.
                    return await _actor.StateManager.GetStateAsync<string>(key as string);
                };
            }
        }

        public Func<dynamic, Task<object>> GetServiceDescriptor
        {
            get
            {
                return message =>
                {
                    // The descriptor is serialized on every call, so the script sees its current
                    // property values.
                    string retval = JsonConvert.SerializeObject(_scriptInfo);
                    return Task.FromResult<object>(retval);
                };
            }
        }

    }
}
