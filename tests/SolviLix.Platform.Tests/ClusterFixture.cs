/*
 * Starts and shares the running system for the "Cluster" test collection and gives the tests
 * helpers to drive it. InitializeAsync starts the sign-in server, registers the service types, and
 * starts the Web Manager with its authority pointed at that server over plain HTTP. It then takes
 * a client-credentials token for the client id in appsettings.json and puts it on Api. Helpers
 * post JSON to the Web Manager, look up nodes in its cluster tree, create scheduled services,
 * upload configuration zips, make actor proxies and poll until a condition holds. DisposeAsync
 * stops the hosts in the order they were started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviLix.Platform.SF.ActorsBase.Interfaces;
using Xunit;

namespace SolviLix.Platform.Tests
{
    /// <summary>
    /// Starts the program as Program.Main does (service types registered in the local cluster, the Web Manager
    /// on 127.0.0.1) with the sign-in stand-in beside it; blob storage is the Azurite server that .ci/run starts.
    /// </summary>
    public sealed class ClusterFixture : IAsyncLifetime
    {
        public const string AppUri = "fabric:/SolviLix.Platform.BusinessServicesApp";
        private const string SignInUrl = "http://127.0.0.1:5191";
        private const string WebManagerUrl = "http://127.0.0.1:5181";

        private readonly List<IAsyncDisposable> _hosts = new List<IAsyncDisposable>();

        /// <summary>
        /// Anonymous never carries a token, for requests that must be made without sign-in; Api
        /// gets its bearer header at the end of InitializeAsync.
        /// </summary>
        public HttpClient Anonymous { get; } = new HttpClient { BaseAddress = new Uri(WebManagerUrl) };
        public HttpClient Api { get; } = new HttpClient { BaseAddress = new Uri(WebManagerUrl) };

        public async Task InitializeAsync()
        {
            var signIn = SignIn.Program.CreateApp(new[] { "--urls", SignInUrl });
            await signIn.StartAsync();
            _hosts.Add(signIn);

            await SF.Services.Program.RegisterServiceTypesAsync();
            // RequireHttpsMetadata is turned off because the sign-in server's discovery document
            // is served over http.
            var web = SF.Services.Program.CreateWebHost(new[] { "--urls", WebManagerUrl, "--PlatformAuth:Authority", SignInUrl, "--PlatformAuth:RequireHttpsMetadata", "false" });
            await web.StartAsync();
            _hosts.Add((IAsyncDisposable)web);

            // This id must equal the sign-in server's own PlatformAuth:ClientID, or its token
            // endpoint answers 400 unauthorized_client and no access_token comes back.
            var clientId = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath("appsettings.json")).Build()["PlatformAuth:ClientID"];
            var token = await new HttpClient().PostAsync(SignInUrl + "/oauth2/token",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["client_id"] = clientId }));
            var accessToken = (string)JObject.Parse(await token.Content.ReadAsStringAsync())["access_token"];
            Api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        public async Task DisposeAsync()
        {
            foreach (var host in _hosts) await host.DisposeAsync();
        }

        public async Task<JObject> PostAsync(string url, object body)
        {
            var response = await Api.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            // A non-success status throws here, so a failed API call fails the test at the call
            // rather than at a later parse.
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public async Task<JToken> ClusterTreeAsync()
        {
            var tree = await PostAsync("api/srvmanager/clustertree", new { });
            // Single throws if the application is missing from the tree or appears twice.
            return tree["data"].Single(a => (string)a["applicationName"] == AppUri);
        }

        /// <summary>The scheduled service's node of the cluster tree, or null.</summary>
        public async Task<JToken> ScheduledServiceAsync(string serviceID)
        {
            var app = await ClusterTreeAsync();
            // Under the application node there is exactly one "bussvclist" node, whose children
            // are groups and whose grandchildren are services. FirstOrDefault yields null when no
            // service has this svcId.
            return app["children"].Single(c => (string)c["type"] == "bussvclist")["children"]
                .SelectMany(g => g["children"]).FirstOrDefault(s => (string)s["data"]["serviceDescr"]["svcId"] == serviceID);
        }

        public async Task<JToken> ListeningServiceAsync(string serviceUri)
        {
            var app = await ClusterTreeAsync();
            // This is the same walk as for scheduled services, through the "hostsvclist" node and
            // matched on serviceName.
            return app["children"].Single(c => (string)c["type"] == "hostsvclist")["children"]
                .SelectMany(g => g["children"]).FirstOrDefault(s => (string)s["data"]["serviceName"] == serviceUri);
        }

        public Task<JObject> CreateScheduledServiceAsync(string serviceID, string script, int? intervalSeconds = 1, string cron = null)
        {
            // With the defaults, the job runs every second with no cron string, and the null cron
            // is sent as a JSON null.
            return PostAsync("api/srvmanager/updatebussvc", new
            {
                appUri = AppUri,
                serviceInfo = new { serviceID, serviceName = serviceID, groupName = "Tests", job = new { jobScript = script, intervalSeconds, cronString = cron } }
            });
        }

        public async Task UploadZipAsync(Dictionary<string, string> entries)
        {
            // The Web Manager's upload endpoint reads the zip from the "file" field and the target
            // application from "platformAppUri".
            var form = new MultipartFormDataContent { { new ByteArrayContent(Zip(entries)), "file", "config.zip" }, { new StringContent(AppUri), "platformAppUri" } };
            (await Api.PostAsync("api/config/uploadzip", form)).EnsureSuccessStatusCode();
        }

        public static IObservableActor Actor(string serviceID)
        {
            return ActorProxy.Create<IObservableActor>(new ActorId(serviceID), new Uri(AppUri + "/ScheduledServiceActor"));
        }

        /// <summary>
        /// Probes every 200 ms until done holds or the deadline passes, so 30 seconds gives about
        /// 150 probes. After the deadline the last value is returned even when it is not done, and
        /// callers must assert on it themselves.
        /// </summary>
        public static async Task<T> WaitForAsync<T>(Func<Task<T>> probe, Func<T, bool> done, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var value = await probe();
                if (done(value) || DateTime.UtcNow > until) return value;
                await Task.Delay(200);
            }
        }

        public static byte[] Zip(Dictionary<string, string> entries)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is disposed. The archive
            // finishes writing only on dispose, so ToArray must come after the using block.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var entry in entries)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entry.Key).Open()))
                        writer.Write(entry.Value);
                }
            }
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Ties the "Cluster" name to one ClusterFixture instance that every test class in the
    /// collection receives; xUnit does not run tests within a collection in parallel.
    /// </summary>
    [CollectionDefinition("Cluster")]
    public class ClusterCollection : ICollectionFixture<ClusterFixture>
    {
    }
}
