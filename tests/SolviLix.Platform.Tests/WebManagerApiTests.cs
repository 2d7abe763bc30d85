/*
 * Integration tests of the web manager's HTTP API on the shared cluster: anonymous endpoints, the
 * token-guarded cluster tree, the lifecycle of scheduled and listening services, cron validation,
 * input checks and zip upload. Most calls go through the fixture's helpers, and answers carry
 * data, failed and message fields; some tests then ask the manager service over remoting, or
 * Service Fabric through FabricClient, to check what the API left behind. Each test makes its own
 * ids and deletes what it creates.
 */
using System;
using System.Collections.Generic;
using System.Fabric;
using System.Fabric.Description;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Services.Client;
using Microsoft.ServiceFabric.Services.Remoting.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviLix.Platform.Common;
using SolviLix.Platform.SF.ActorsBase.Services;
using Xunit;

namespace SolviLix.Platform.Tests
{
    [Collection("Cluster")]
    public class WebManagerApiTests
    {
        private const string AppUri = ClusterFixture.AppUri;
        private readonly ClusterFixture _cluster;

        public WebManagerApiTests(ClusterFixture cluster)
        {
            _cluster = cluster;
        }

        [Fact]
        public async Task PingAndSettingsAnswerWithoutToken()
        {
            var ping = await _cluster.Anonymous.GetStringAsync("api/ping");
            // Ping answers with the server's time, which must be within a minute of the test's
            // clock.
            Assert.True(DateTime.UtcNow - DateTime.Parse(ping).ToUniversalTime() < TimeSpan.FromMinutes(1));

            var settings = JObject.Parse(await _cluster.Anonymous.GetStringAsync("api/settings/urls"));
            Assert.Equal("api/srvmanager/clustertree", (string)settings["urls"]["clusterTree"]);
            Assert.False(string.IsNullOrEmpty((string)settings["platformAuth"]["clientID"]));
            Assert.Equal("1.0.0", (string)settings["monitoring"]["version"]);
            Assert.Contains("getServiceDescriptor(): Promise<ServiceDescriptorInfo>", (string)settings["scriptTypes"]["actorsHostFuncsDefs"]);
        }

        [Fact]
        public async Task ClusterTreeNeedsTokenAndShowsTheApplicationGroups()
        {
            // Without a token the tree endpoint answers 401; the fixture helper below gets the
            // application node from it.
            var anonymous = await _cluster.Anonymous.PostAsync("api/srvmanager/clustertree", null);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

            var app = await _cluster.ClusterTreeAsync();
            Assert.Equal("SolviLix.Platform.BusinessServicesAppType", (string)app["data"]["applicationTypeName"]);
            // The application node has two groups, listening services first, then scheduled
            // services.
            Assert.Equal(new[] { "hostsvclist", "bussvclist" }, app["children"].Select(c => (string)c["type"]));

            // Service Fabric services of the listening type that the manager holds no registration of are listed too
            var fabric = new FabricClient();
            // Created straight through FabricClient, so the manager holds no registration for
            // them.
            var unregistered = new[] { AppUri + "/ListeningService:unregistered-1", AppUri + "/ListeningService:unregistered-2" };
            foreach (var uri in unregistered)
            {
                await fabric.ServiceManager.CreateServiceAsync(new StatelessServiceDescription { ApplicationName = new Uri(AppUri), ServiceName = new Uri(uri),
                    ServiceTypeName = "SolviLix.Platform.SF.NodeHostServiceType", InstanceCount = 1, PartitionSchemeDescription = new SingletonPartitionSchemeDescription() });
            }
            // The finally block deletes both services even when an assertion fails.
            try
            {
                foreach (var uri in unregistered)
                {
                    Assert.Equal(uri, (string)(await _cluster.ListeningServiceAsync(uri))["data"]["healthStatus"]["serviceUri"]);
                }
            }
            finally
            {
                foreach (var uri in unregistered) await fabric.ServiceManager.DeleteServiceAsync(new DeleteServiceDescription(new Uri(uri)));
            }
        }

        [Fact]
        public async Task ScheduledServiceIsCreatedUpdatedStoppedStartedAndDeleted()
        {
            var id = "api-" + Guid.NewGuid().ToString("N");
            // "0 0 1 1 *" fires at midnight on January 1, so the next run is January 1 of next
            // year, which opTime shows below.
            var created = await _cluster.CreateScheduledServiceAsync(id, "return 1;", intervalSeconds: null, cron: "0 0 1 1 *");
            var serviceID = (string)created["data"];
            Assert.Equal("ScheduledServiceActor:" + id, serviceID);

            var svc = await _cluster.ScheduledServiceAsync(serviceID);
            Assert.Equal("Running", (string)svc["data"]["serviceStatus"]["status"]);
            Assert.Equal("Job updated and scheduled.", (string)svc["data"]["serviceStatus"]["message"]);
            Assert.Equal(new DateTime(DateTime.UtcNow.Year + 1, 1, 1), (DateTime)svc["data"]["serviceStatus"]["opTime"]);

            // Passing the full serviceID updates the existing service; switching to an interval
            // leaves cron null.
            await _cluster.CreateScheduledServiceAsync(serviceID, "return 2;", intervalSeconds: 3600);
            svc = await _cluster.ScheduledServiceAsync(serviceID);
            Assert.Equal("return 2;", (string)svc["data"]["serviceDescr"]["job"]["jobScript"]);
            Assert.Null((string)svc["data"]["serviceDescr"]["job"]["cron"]);

            var request = new { appUri = AppUri, serviceID };
            // Stopping answers failed false, sets the status to Stopped and marks stopRequested on
            // the job.
            Assert.False((bool)(await _cluster.PostAsync("api/srvmanager/stopbussvc", request))["failed"]);
            svc = await _cluster.ScheduledServiceAsync(serviceID);
            Assert.Equal("Stopped", (string)svc["data"]["serviceStatus"]["status"]);
            Assert.True((bool)svc["data"]["serviceDescr"]["job"]["stopRequested"]);

            await _cluster.PostAsync("api/srvmanager/startbussvc", request);
            Assert.Equal("Running", (string)(await _cluster.ScheduledServiceAsync(serviceID))["data"]["serviceStatus"]["status"]);

            // Delete answers true and the service is gone at once, but the actor's state is
            // cleared later, so the keys are polled until none remain.
            Assert.True((bool)(await _cluster.PostAsync("api/srvmanager/deletebussvc", request))["data"]);
            Assert.Null(await _cluster.ScheduledServiceAsync(serviceID));
            var keys = await ClusterFixture.WaitForAsync(() => ClusterFixture.Actor(serviceID).GetStateKeys(), k => k.Count == 0);
            Assert.Empty(keys);
        }

        [Fact]
        public async Task UnknownScheduledServiceAnswersFailure()
        {
            // An unknown service answers with failed true and a message, not an HTTP error.
            var resp = await _cluster.PostAsync("api/srvmanager/startbussvc", new { appUri = AppUri, serviceID = "ScheduledServiceActor:none" });
            Assert.True((bool)resp["failed"]);
            Assert.Equal("Service 'ScheduledServiceActor:none' not found.", (string)resp["message"]);
        }

        /// <summary>
        /// Five- and six-field crons are valid, garbage and empty text aren't; a message is present
        /// exactly when the cron is invalid.
        /// </summary>
        [Theory]
        [InlineData("*/5 * * * *", true)]
        [InlineData("0 */2 * * * *", true)]
        [InlineData("bad cron", false)]
        [InlineData("", false)]
        public async Task ValidateCron(string cron, bool valid)
        {
            var resp = await _cluster.PostAsync("api/srvmanager/validatecron", new { cronString = cron });
            Assert.Equal(valid, (bool)resp["data"]["isValid"]);
            Assert.Equal(valid, resp["data"]["message"] == null);
        }

        [Fact]
        public async Task ListeningServiceIsRegisteredEnabledDisabledAndDeleted()
        {
            // Registering returns a URI under AppUri/ListeningService:, and the health status
            // stays null until the service is enabled.
            var created = await _cluster.PostAsync("api/srvmanager/updatehostsvc", new
            {
                appUri = AppUri,
                serviceInfo = new { serviceName = "Listener", groupName = "Tests", instanceCount = 1, serviceScript = "module.exports = 1;" }
            });
            var serviceUri = (string)created["data"];
            Assert.StartsWith(AppUri + "/ListeningService:", serviceUri);
            var svc = await _cluster.ListeningServiceAsync(serviceUri);
            Assert.Equal("Listener", (string)svc["label"]);
            Assert.Equal(JTokenType.Null, svc["data"]["healthStatus"].Type);

            var request = new { appUri = AppUri, serviceID = serviceUri };
            await _cluster.PostAsync("api/srvmanager/enablehostsvc", request);
            svc = await _cluster.ListeningServiceAsync(serviceUri);
            Assert.Equal("SolviLix.Platform.SF.NodeHostServiceType", (string)svc["data"]["healthStatus"]["serviceTypeName"]);

            // Disabling makes the health status null again, while the registration stays until
            // deleted.
            await _cluster.PostAsync("api/srvmanager/disablehostsvc", request);
            svc = await _cluster.ListeningServiceAsync(serviceUri);
            Assert.Equal(JTokenType.Null, svc["data"]["healthStatus"].Type);

            await _cluster.PostAsync("api/srvmanager/deletehostsvc", request);
            Assert.Null(await _cluster.ListeningServiceAsync(serviceUri));
        }

        /// <summary>
        /// Each case breaks one rule: a zero instance count, a blank name, or an empty script.
        /// </summary>
        [Theory]
        [InlineData(0, "Listener", "x", "Invalid service Instance Count '0'")]
        [InlineData(1, " ", "x", "Service Name is required")]
        [InlineData(1, "Listener", "", "Service Script is required")]
        public async Task ListeningServiceChecksAnswerFailure(int instanceCount, string serviceName, string serviceScript, string message)
        {
            var resp = await _cluster.PostAsync("api/srvmanager/updatehostsvc", new
            {
                appUri = AppUri,
                serviceInfo = new { serviceName, instanceCount, serviceScript }
            });
            Assert.True((bool)resp["failed"]);
            Assert.Equal(message, (string)resp["message"]);
        }

        [Fact]
        public async Task UploadedZipCreatesServicesOnTheirPartitions()
        {
            // Six scheduled services; the first three names are also used for listening services.
            var ids = Enumerable.Range(0, 6).Select(i => "zip-" + Guid.NewGuid().ToString("N")).ToList();
            var configuration = new
            {
                ScheduledServices = ids.Select(id => new { ServiceID = id, ServiceName = id, Job = new { JobScript = "return 1;", JobSchedule = new { IntervalSeconds = 3600 } } }),
                ListeningServices = ids.Take(3).Select(id => new { ServiceName = id, ServiceScript = "x" })
            };
            var zip = ClusterFixture.Zip(new Dictionary<string, string> { ["configuration.json"] = JsonConvert.SerializeObject(configuration) });

            // The endpoint reads the archive from the "file" part and the application from
            // "platformAppUri".
            var form = new MultipartFormDataContent { { new ByteArrayContent(zip), "file", "config.zip" }, { new StringContent(AppUri), "platformAppUri" } };
            var resp = await _cluster.Api.PostAsync("api/config/uploadzip", form);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);

            var managerUri = new Uri(AppUri + "/SolviLix.Platform.SF.ServiceManager");
            // The manager is asked on two partitions by their low keys, long.MinValue to -1 and 0
            // to long.MaxValue; each service it lists must have a key within that partition's
            // range.
            var partitions = new[] { long.MinValue, 0L };
            var found = new List<string>();
            foreach (var low in partitions)
            {
                var manager = ServiceProxy.Create<IBusinessServiceManager>(managerUri, new ServicePartitionKey(low));
                var high = low == 0 ? long.MaxValue : -1;
                // Only this test's zip- services are checked, as other tests may leave scheduled
                // services behind.
                foreach (var svc in (await manager.GetServiceListAsync(CancellationToken.None)).Where(s => s.Service.ServiceID.StartsWith("ScheduledServiceActor:zip-")))
                {
                    Assert.InRange(new ActorId(svc.Service.ServiceID).GetPartitionKey(), low, high);
                    Assert.True(svc.Service.Job.StopRequested); // an uploaded configuration starts stopped
                    found.Add(svc.Service.ServiceID);
                }
                // No instance count was given in the upload, and every listed host service has 1.
                foreach (var host in await manager.GetHostServicesListAsync(CancellationToken.None))
                {
                    Assert.InRange(host.Service.ServiceUri.ToPartitionKey(false), low, high);
                    Assert.Equal(1, host.Service.InstanceCount);
                }
            }
            // Across both partitions the six services are each found exactly once.
            Assert.Equal(ids.Select(id => "ScheduledServiceActor:" + id).OrderBy(i => i), found.OrderBy(i => i));

            // A form missing either the file or the application answers 400.
            var noFile = await _cluster.Api.PostAsync("api/config/uploadzip", new MultipartFormDataContent { { new StringContent(AppUri), "platformAppUri" } });
            Assert.Equal(HttpStatusCode.BadRequest, noFile.StatusCode);
            var noApp = await _cluster.Api.PostAsync("api/config/uploadzip", new MultipartFormDataContent { { new ByteArrayContent(zip), "file", "config.zip" } });
            Assert.Equal(HttpStatusCode.BadRequest, noApp.StatusCode);
        }
    }
}
