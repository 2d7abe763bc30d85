// Initialization function of a scheduled job script (or a listening service's script), run by EdgeScriptRunner
// through Edge.Func. The script replaces the ExternalScript line below and runs with the host functions as `this`
// (declared in ScriptObjectFuncs.d.ts); its result is handed back as JSON.
return function (hostFunctions, callback) {
    var call = function (func, arg) {
        return new Promise(function (resolve, reject) {
            func(arg, function (error, result) {
                if (error) reject(error); else resolve(result);
            });
        });
    };

    var host = {
        logVerbose: function (message) { return call(hostFunctions.LogVerbose, message); },
        logInfo: function (message) { return call(hostFunctions.LogInfo, message); },
        logWarning: function (message) { return call(hostFunctions.LogWarning, message); },
        logError: function (message) { return call(hostFunctions.LogError, message); },
        saveState: function (key, value) {
            return call(hostFunctions.SaveState, { key: key, value: value == null ? null : String(value) });
        },
        getState: function (key) { return call(hostFunctions.GetState, key); },
        getServiceDescriptor: function () {
            return call(hostFunctions.GetServiceDescriptor, null).then(function (json) { return JSON.parse(json); });
        }
    };

    if (hostFunctions.OverrideConsole) {
        var join = function (args) {
            return Array.prototype.map.call(args, function (a) { return typeof a === 'string' ? a : JSON.stringify(a); }).join(' ');
        };
        console.log = console.info = function () { host.logInfo(join(arguments)); };
        console.debug = console.trace = function () { host.logVerbose(join(arguments)); };
        console.warn = function () { host.logWarning(join(arguments)); };
        console.error = function () { host.logError(join(arguments)); };
    }

    var job = async function () {
//[ExternalScript]
    };

    job.call(host).then(function (result) {
        callback(null, JSON.stringify(result === undefined ? null : result));
    }, function (error) {
        callback(error instanceof Error ? error : new Error(String(error)));
    });
};
