// STAND-IN: Edge.js (EdgeJs) embeds Node.js in the .NET process; its packages do not run on .NET 10.
// This Edge.Func runs each call in the machine's Node.js instead, with the Edge.js conventions:
// `code` is the body of a function that returns `function (data, callback)`; `require` resolves from
// the edge/ folder of the working directory; plain properties of `data` arrive as values and its
// Func<object, Task<object>> properties as JS functions (arg, callback) that call back into .NET;
// JS objects reach .NET as Dictionary<string, object>; the callback's error faults the task.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EdgeJs
{
    public static class Edge
    {
        private const string Marker = "\u0001EDGE\u0001";

        private const string BridgeScript = """
            // Written by the EdgeJs stand-in: runs one Edge.Func call and talks to .NET over stdin/stdout.
            'use strict';
            const MARK = '\u0001EDGE\u0001';
            const pending = new Map();
            let lastId = 0;
            const send = msg => process.stdout.write(MARK + JSON.stringify(msg) + '\n');
            const done = (err, result) => send(err
                ? { type: 'result', error: String(err && err.message || err) }
                : { type: 'result', result: result === undefined ? null : result });
            require('readline').createInterface({ input: process.stdin }).on('line', line => {
                const msg = JSON.parse(line);
                if (msg.type !== 'start') {
                    const cb = pending.get(msg.id);
                    pending.delete(msg.id);
                    return msg.error != null ? cb(new Error(msg.error)) : cb(null, msg.result);
                }
                const data = msg.data;
                for (const name of msg.funcs) {
                    data[name] = (arg, cb) => {
                        pending.set(++lastId, cb);
                        send({ type: 'call', id: lastId, name: name, arg: arg === undefined ? null : arg });
                    };
                }
                try {
                    new Function('require', msg.code)(require)(data, done);
                } catch (e) {
                    done(e);
                }
            });
            """;

        private static readonly Lazy<string> Bridge = new Lazy<string>(() =>
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), "edge");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "edge.js");
            File.WriteAllText(path, BridgeScript);
            return path;
        });

        public static Func<object, Task<object>> Func(string code)
        {
            // The code is neither checked nor run when Edge.Func is called. It is evaluated afresh
            // in a new Node.js process on every call, so a syntax error appears only when a call
            // fails, and state kept in the outer function does not carry over between calls.
            // Edge.js, by contrast, compiles the code once and reuses the returned function.
            return data => RunAsync(code, data);
        }

        private static async Task<object> RunAsync(string code, object data)
        {
            var funcs = new Dictionary<string, Func<object, Task<object>>>();
            var values = new Dictionary<string, object>();
            // Data is split into its public properties by reflection. A dictionary, string or
            // number passed as data therefore does not reach JS as itself, as it would under
            // Edge.js.
            foreach (var prop in data?.GetType().GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>())
            {
                var value = prop.GetValue(data);
                if (value is Func<object, Task<object>> func) funcs[prop.Name] = func;
                else values[prop.Name] = value;
            }

            var start = new ProcessStartInfo("node")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Bridge.Value);
            using (var node = Process.Start(start))
            {
                var writeLock = new SemaphoreSlim(1, 1);
                async Task SendAsync(object msg)
                {
                    await writeLock.WaitAsync();
                    try
                    {
                        await node.StandardInput.WriteLineAsync(JsonConvert.SerializeObject(msg));
                        await node.StandardInput.FlushAsync();
                    }
                    finally
                    {
                        writeLock.Release();
                    }
                }

                var errors = node.StandardError.ReadToEndAsync();
                try
                {
                    await SendAsync(new { type = "start", code, data = values, funcs = funcs.Keys });
                    string line;
                    while ((line = await node.StandardOutput.ReadLineAsync()) != null)
                    {
                        var at = line.IndexOf(Marker, StringComparison.Ordinal);
                        if (at < 0) continue; // the script's own output
                        var msg = JObject.Parse(line.Substring(at + Marker.Length));
                        if ((string)msg["type"] == "call")
                        {
                            _ = CallAsync(funcs[(string)msg["name"]], msg, SendAsync);
                        }
                        else if (msg["error"] != null)
                        {
                            throw new InvalidOperationException((string)msg["error"]);
                        }
                        else
                        {
                            return ToClr(msg["result"]);
                        }
                    }
                    throw new InvalidOperationException("Node.js ended without a result. " + await errors);
                }
                finally
                {
                    if (!node.HasExited) node.Kill(true);
                }
            }
        }

        private static async Task CallAsync(Func<object, Task<object>> func, JObject msg, Func<object, Task> sendAsync)
        {
            try
            {
                var result = await func(ToClr(msg["arg"]));
                await sendAsync(new { id = (int)msg["id"], result });
            }
            catch (Exception ex)
            {
                await sendAsync(new { id = (int)msg["id"], error = ex.GetBaseException().Message });
            }
        }

        private static object ToClr(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    return obj.Properties().ToDictionary(p => p.Name, p => ToClr(p.Value));
                case JArray arr:
                    return arr.Select(ToClr).ToArray();
                case JValue val:
                    return val.Value;
                default:
                    return null;
            }
        }
    }
}
