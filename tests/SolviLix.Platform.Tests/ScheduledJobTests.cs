/*
 * Integration tests against a running cluster shared through the "Cluster" collection fixture.
 * They create scheduled and listening services through the manager's HTTP API or by uploading
 * configuration zips, poll with ClusterFixture.WaitForAsync until actor state, service status or
 * captured events reach the expected value, assert, and delete the service. The scripts use the
 * host functions offered to them, such as getState, saveState, getServiceDescriptor and the log
 * calls. PlatformListener captures events from sources named SolviLix.Platform*, and Payload reads
 * a named field from one such event. Ids carry a new GUID so tests don't see each other's
 * services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Services.Client;
using Microsoft.ServiceFabric.Services.Remoting.Client;
using Newtonsoft.Json;
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.SF.ActorsBase.Interfaces;
using SolviLix.Platform.SF.ActorsBase.Providers;
using SolviLix.Platform.SF.ActorsBase.Services;
using SolviLix.Platform.ScriptRunner;
using Xunit;

namespace SolviLix.Platform.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection share one ClusterFixture and don't run in parallel with
    /// each other.
    /// </summary>
    [Collection("Cluster")]
    public class ScheduledJobTests
    {
        /// <summary>
        /// A missing state makes getState throw, which is caught, so the count starts at 0; each
        /// run saves n + 1, the service ID read from its descriptor and the greeting a module set,
        /// and writes console output that must not disturb the exchange with the host. After three
        /// runs n is 3.
        /// </summary>
        private const string CountingScript = @"
            let n = 0;
            try { n = Number(await this.getState('n')); } catch (e) { }
            await this.saveState('n', n + 1);
            const d = await this.getServiceDescriptor();
            await this.saveState('id', d.Descriptor.ServiceID);
            await this.saveState('greeting', global.greeting);
            console.log('output that is not part of the exchange');
            return n + 1;";

        private readonly ClusterFixture _cluster;

        public ScheduledJobTests(ClusterFixture cluster)
        {
            _cluster = cluster;
        }

        [Fact]
        public async Task JobRunsItsScriptWithTheApplicationModulesOnEachReminder()
        {
            var id = "job-" + Guid.NewGuid().ToString("N");
            // A one-second interval lets three reminders fire well within the wait.
            var configuration = new
            {
                ScheduledServices = new[] { new { ServiceID = id, ServiceName = id, Job = new { JobScript = CountingScript, JobSchedule = new { IntervalSeconds = 1 } } } }
            };
            // The module under scripts/lib sets global.greeting, which the job can read only if
            // application modules are loaded before the job script runs.
            await _cluster.UploadZipAsync(new Dictionary<string, string>
            {
                ["configuration.json"] = JsonConvert.SerializeObject(configuration),
                ["scripts/lib/greeting.js"] = "global.greeting = 'hello from a module';"
            });
            var serviceID = "ScheduledServiceActor:" + id;

            // callers that ask for the files of a new version at the same time all get them
            var manager = ServiceProxy.Create<IBusinessServiceManager>(new Uri(ClusterFixture.AppUri + "/SolviLix.Platform.SF.ServiceManager"), new ServicePartitionKey(new ActorId(serviceID).GetPartitionKey()));
            var version = await manager.GetApplicationVersion();
            // Eight providers, each with its own source manager, load the same version at once;
            // every one must get the single module path under that version's folder.
            var loads = Enumerable.Range(0, 8).Select(_ => new ScriptFilesProvider(new ScriptFileSourceManager(manager), TimeSpan.FromSeconds(10)).GetScriptFilesAsync(version));
            Assert.All(await Task.WhenAll(loads), files => Assert.Equal(new[] { "../AppScriptFiles/Version_" + version + "/lib/greeting.js" }, files));
            // Started only after the upload and the file checks, so the first reminder finds the
            // modules in place.
            await _cluster.PostAsync("api/srvmanager/startbussvc", new { appUri = ClusterFixture.AppUri, serviceID });

            var actor = ClusterFixture.Actor(serviceID);
            // Polls until n reaches 3 or more; before the first run the value is null and parses
            // as 0.
            var runs = await ClusterFixture.WaitForAsync(() => actor.GetSerializedStateValue("n"), n => int.Parse(n ?? "0") >= 3);
            Assert.True(int.Parse(runs) >= 3);
            Assert.Equal(serviceID, await actor.GetSerializedStateValue("id"));
            Assert.Equal("hello from a module", await actor.GetSerializedStateValue("greeting"));

            var svc = await _cluster.ScheduledServiceAsync(serviceID);
            // After successful runs the last result is Success and the service is still Running.
            Assert.Equal("Success", (string)svc["data"]["serviceStatus"]["lastResult"]);
            Assert.Equal("Running", (string)svc["data"]["serviceStatus"]["status"]);
            await _cluster.PostAsync("api/srvmanager/deletebussvc", new { appUri = ClusterFixture.AppUri, serviceID });
        }

        [Fact]
        public async Task FailingJobReportsItsErrorAndKeepsItsSchedule()
        {
            // Each run appends an x to "runs" before throwing, so the string's length counts runs
            // even though every one fails.
            var serviceID = (string)(await _cluster.CreateScheduledServiceAsync("fail-" + Guid.NewGuid().ToString("N"),
                "await this.saveState('runs', 'x' + ((await this.getState('runs').catch(() => '')) || '')); throw new Error('job failed on purpose');"))["data"];

            var runs = await ClusterFixture.WaitForAsync(() => ClusterFixture.Actor(serviceID).GetSerializedStateValue("runs"), r => r?.Length >= 2);
            // Two x's mean the reminder fired again after a failed run.
            Assert.Equal("xx", runs.Substring(0, 2));
            var status = (await _cluster.ScheduledServiceAsync(serviceID))["data"]["serviceStatus"];
            Assert.Equal("Failure", (string)status["lastResult"]);
            Assert.Equal("job failed on purpose", (string)status["lastError"]);
            Assert.Equal("Running", (string)status["status"]);
            await _cluster.PostAsync("api/srvmanager/deletebussvc", new { appUri = ClusterFixture.AppUri, serviceID });

            // a job whose application's script files can't be written keeps its schedule too, and runs once they can
            var id = "files-" + Guid.NewGuid().ToString("N");
            // A file named scripts/lib clashes with scripts/lib/module.js, which needs lib to be a
            // folder, so the script files can't be written.
            var files = new Dictionary<string, string>
            {
                ["configuration.json"] = JsonConvert.SerializeObject(new { ScheduledServices = new[] { new { ServiceID = id, ServiceName = id, Job = new { JobScript = "return 1;", JobSchedule = new { IntervalSeconds = 1 } } } } }),
                ["scripts/lib"] = "a file where the folder lib must be",
                ["scripts/lib/module.js"] = "global.loaded = true;"
            };
            await _cluster.UploadZipAsync(files);
            serviceID = "ScheduledServiceActor:" + id;
            await _cluster.PostAsync("api/srvmanager/startbussvc", new { appUri = ClusterFixture.AppUri, serviceID });
            status = (await ClusterFixture.WaitForAsync(() => _cluster.ScheduledServiceAsync(serviceID), s => (string)s["data"]["serviceStatus"]["lastResult"] == "Failure"))["data"]["serviceStatus"];
            // The reported error names the clashing path.
            Assert.Contains("/lib", (string)status["lastError"]);

            // Without the clashing entry the files can be written; the configuration is empty, so
            // the service registered earlier is not recreated, and it turns to Success without
            // another start call.
            files.Remove("scripts/lib");
            files["configuration.json"] = "{}";
            await _cluster.UploadZipAsync(files);
            status = (await ClusterFixture.WaitForAsync(() => _cluster.ScheduledServiceAsync(serviceID), s => (string)s["data"]["serviceStatus"]["lastResult"] == "Success"))["data"]["serviceStatus"];
            Assert.Equal("Success", (string)status["lastResult"]);
            await _cluster.PostAsync("api/srvmanager/deletebussvc", new { appUri = ClusterFixture.AppUri, serviceID });
        }

        [Fact]
        public async Task ObservableActorListsReadsAndSavesStateAndDescribesItself()
        {
            // An hour's interval keeps the job from running during the test, so the state checked
            // is what creation wrote.
            var serviceID = (string)(await _cluster.CreateScheduledServiceAsync("observed-" + Guid.NewGuid().ToString("N"), "return 1;", intervalSeconds: 3600))["data"];
            var actor = ClusterFixture.Actor(serviceID);

            await actor.SaveSerializedStateValue("custom", "{\"a\":1}");
            var keys = await actor.GetStateKeys();
            Assert.Contains("custom", keys);
            // The actor keeps its status under a key starting with ~LastStatus~, read back below
            // as a ServiceOperationalStatus.
            Assert.Contains(keys, k => k.StartsWith("~LastStatus~"));
            Assert.Equal("{\"a\":1}", await actor.GetSerializedStateValue("custom"));
            // Asking for a key that was never saved gives null rather than an error.
            Assert.Null(await actor.GetSerializedStateValue("missing"));
            var status = (await actor.GetSerializedStateValue(keys.Single(k => k.StartsWith("~LastStatus~")))).Deserialize<ServiceOperationalStatus>();
            Assert.Equal(ServiceStatus.Running, status.Status);

            var definition = await actor.GetActorDefinition();
            Assert.True(definition.IsRemindable);
            Assert.Equal("Persisted", definition.StatePersistence);
            Assert.Equal("ScheduledServiceActor", definition.ActorServiceName);
            Assert.Contains(typeof(IPlatformBusServiceActor).FullName, definition.ActorInterfaces);
            Assert.Contains(typeof(IObservableActor).FullName, definition.ActorInterfaces);
            await _cluster.PostAsync("api/srvmanager/deletebussvc", new { appUri = ClusterFixture.AppUri, serviceID });
        }

        [Fact]
        public async Task EventSourcesCarryTheActorServiceAndScriptLogs()
        {
            // The listener exists before the service is created, so events from creation on are
            // captured; disposing it stops the capture.
            using (var listener = new PlatformListener())
            {
                var serviceID = (string)(await _cluster.CreateScheduledServiceAsync("logged-" + Guid.NewGuid().ToString("N"),
                    "await this.logInfo({ said: 'hello' }); console.warn('careful');"))["data"];

                // Waits for the Warning event from console.warn, which the script writes after its
                // logInfo call.
                var events = await ClusterFixture.WaitForAsync(() => Task.FromResult(listener.Events.ToList()),
                    e => e.Any(x => x.EventSource.Name == "SolviLix.Platform.ScheduledScriptEvents" && x.Level == EventLevel.Warning && Payload(x, "serviceID") == serviceID));

                var info = events.First(e => e.EventSource.Name == "SolviLix.Platform.ScheduledScriptEvents" && e.Level == EventLevel.Informational && Payload(e, "serviceID") == serviceID);
                // The logged object arrives as JSON text, and the console.warn text as a quoted
                // JSON string.
                Assert.Equal("{\"said\":\"hello\"}", Payload(info, "message"));
                Assert.Equal(serviceID, Payload(info, "actorId"));
                Assert.Equal(ClusterFixture.AppUri, Payload(info, "applicationName"));
                Assert.Contains(events, e => e.EventSource.Name == "SolviLix.Platform.ScheduledScriptEvents" && Payload(e, "message") == "\"careful\"");
                // The actor source and the manager source also write events naming this service.
                Assert.Contains(events, e => e.EventSource.Name == "SolviLix.Platform.Actor" && Payload(e, "actorId") == serviceID
                    && Payload(e, "message").Contains("Job updated and scheduled."));
                Assert.Contains(events, e => e.EventSource.Name == "SolviLix.Platform.ManagerService" && Payload(e, "message").Contains(serviceID));
                await _cluster.PostAsync("api/srvmanager/deletebussvc", new { appUri = ClusterFixture.AppUri, serviceID });
            }
        }

        [Fact]
        public async Task ListeningServiceRunsItsScriptAgainAfterItsDelayUntilDisabled()
        {
            using (var listener = new PlatformListener())
            {
                // An empty configuration with one module, so the module exists when the listening
                // service runs.
                await _cluster.UploadZipAsync(new Dictionary<string, string>
                {
                    ["configuration.json"] = "{\"ScheduledServices\":[],\"ListeningServices\":[]}",
                    ["scripts/lib/listener.js"] = "global.listenerGreeting = 'hi from a module';"
                });
                // The script's saveState is expected to fail and be logged as a warning mentioning
                // stateless; it then logs its name and the module's greeting, waits 500 ms and
                // throws, after which the host waits the 1500 ms restart delay.
                var serviceUri = (string)(await _cluster.PostAsync("api/srvmanager/updatehostsvc", new
                {
                    appUri = ClusterFixture.AppUri,
                    serviceInfo = new
                    {
                        serviceName = "Listener", instanceCount = 1, restartDelayMillisec = 1500,
                        serviceScript = @"await this.saveState('k', 'v').catch(e => this.logWarning(e.message));
                            await this.logInfo((await this.getServiceDescriptor()).Descriptor.ServiceName + ' ' + global.listenerGreeting);
                            await new Promise(r => setTimeout(r, 500));
                            throw new Error('listener failed on purpose');"
                    }
                }))["data"];
                var request = new { appUri = ClusterFixture.AppUri, serviceID = serviceUri };
                // The local function reads the queue afresh on each call, so repeated calls see
                // new events.
                List<EventWrittenEventArgs> Logs() => listener.Events.Where(e => e.EventSource.Name == "SolviLix.Platform.ListeningScriptEvents"
                    && Payload(e, "serviceName") == serviceUri).ToList();

                await _cluster.PostAsync("api/srvmanager/enablehostsvc", request);
                await ClusterFixture.WaitForAsync(() => Task.FromResult(Logs()), l => l.Any(e => e.Level == EventLevel.Informational));
                Assert.Equal("Running", (string)(await _cluster.ListeningServiceAsync(serviceUri))["data"]["serviceStatus"]["status"]);
                Assert.Equal("\"Listener hi from a module\"", Payload(Logs().First(e => e.Level == EventLevel.Informational), "message"));
                Assert.Contains(Logs(), e => e.Level == EventLevel.Warning && Payload(e, "message").Contains("stateless"));

                var runs = await ClusterFixture.WaitForAsync(() => Task.FromResult(Logs().Where(e => e.Level == EventLevel.Informational).ToList()), l => l.Count >= 2);
                // Between two runs lie about 500 ms inside the script plus the 1500 ms restart
                // delay, so about 2000 ms; the range allows for timing slack.
                Assert.InRange((runs[1].TimeStamp - runs[0].TimeStamp).TotalMilliseconds, 1800, 10000);
                var status = (await _cluster.ListeningServiceAsync(serviceUri))["data"]["serviceStatus"];
                Assert.Equal(("Failure", "listener failed on purpose"), ((string)status["lastResult"], (string)status["lastError"]));

                // Once disabled, the status is Stopped and no new events appear during 2.5
                // seconds, longer than one 2-second cycle.
                await _cluster.PostAsync("api/srvmanager/disablehostsvc", request);
                Assert.Equal("Stopped", (string)(await _cluster.ListeningServiceAsync(serviceUri))["data"]["serviceStatus"]["status"]);
                var logged = Logs().Count;
                await Task.Delay(2500);
                Assert.Equal(logged, Logs().Count);
                await _cluster.PostAsync("api/srvmanager/deletehostsvc", request);
            }
        }

        /// <summary>
        /// Returns null when the event has no payload names or lacks the field, otherwise the
        /// value's text.
        /// </summary>
        private static string Payload(EventWrittenEventArgs e, string name)
        {
            var i = e.PayloadNames?.IndexOf(name) ?? -1;
            return i < 0 ? null : e.Payload[i]?.ToString();
        }

        private sealed class PlatformListener : EventListener
        {
            /// <summary>
            /// A concurrent queue, since events may be written on other threads while the test
            /// reads them.
            /// </summary>
            public readonly ConcurrentQueue<EventWrittenEventArgs> Events = new ConcurrentQueue<EventWrittenEventArgs>();

            protected override void OnEventSourceCreated(EventSource eventSource)
            {
                // Verbose turns on every level for the platform's sources; other sources are never
                // enabled.
                if (eventSource.Name.StartsWith("SolviLix.Platform")) EnableEvents(eventSource, EventLevel.Verbose);
            }

            protected override void OnEventWritten(EventWrittenEventArgs eventData)
            {
                Events.Enqueue(eventData);
            }
        }
    }
}
