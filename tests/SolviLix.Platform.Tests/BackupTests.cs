/*
 * Integration tests against the shared local cluster that check four things: the backups of the
 * scheduled-service actor service, actor state after a restart, applying a configuration zip
 * stored in blob storage, and live reloading of the Config package settings. Every class in the
 * "Cluster" collection shares one ClusterFixture, so these tests run one after another against the
 * same running cluster. Services and state left behind by one test are visible to the next. Blob
 * storage is reached through the development-storage connection string.
 */
using System;
using System.Collections.Generic;
using System.Fabric;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.ServiceFabric.Services.Client;
using Microsoft.ServiceFabric.Services.Remoting.Client;
using Newtonsoft.Json;
using SolviLix.Platform.Client;
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.SF.ActorsBase.ActorContracts;
using SolviLix.Platform.SF.ActorsBase.Configuration;
using SolviLix.Platform.SF.ActorsBase.Interfaces;
using Xunit;

namespace SolviLix.Platform.Tests
{
    [Collection("Cluster")]
    public class BackupTests
    {
        private const string StorageConnectionString = "UseDevelopmentStorage=true";
        private readonly ClusterFixture _cluster;

        public BackupTests(ClusterFixture cluster)
        {
            _cluster = cluster;
        }

        private static IBackupActorService ActorService()
        {
            // A proxy is made for each use and resolves the replica of partition 0 at call time,
            // so proxies made after LocalCluster.RestartAsync reach the reopened replica.
            return ServiceProxy.Create<IBackupActorService>(new Uri(ClusterFixture.AppUri + "/ScheduledServiceActor"), new ServicePartitionKey(0));
        }

        private static CloudBlobContainer Container(BackupConfigurationContract config)
        {
            return CloudStorageAccount.Parse(StorageConnectionString).CreateCloudBlobClient().GetContainerReference(config.ContainerName);
        }

        private static List<string> BlobNames(CloudBlobContainer container, string prefix)
        {
            // With a flat listing only blobs come back and no virtual directories, so every item
            // can be cast to CloudBlob.
            return container.ListBlobs(prefix, true).Cast<CloudBlob>().Select(b => b.Name).ToList();
        }

        [Fact]
        public async Task BackupsChainIncrementalsAfterAFullBackupUpToTheMaximum()
        {
            var config = await ActorService().GetBackupConfiguration();
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1", config.BlobStorageUrl);
            Assert.Equal(3, config.MaxIncrementalBackups);
            Assert.Equal("solvilix-actor-backups", config.ContainerName);

            var container = Container(config);
            var kinds = new List<(string Kind, string Chain)>();
            // Earlier tests in the collection may have left the chain at any point in its cycle of
            // one full backup and three incrementals. Eight backups still always contain one full,
            // three incrementals and the next full in a row: starting at the third incremental
            // gives "ifiiifii".
            for (var i = 0; i < 8; i++)
            {
                // The container may not exist before the first backup, so that case starts from an
                // empty list instead of listing a missing container.
                var before = container.Exists() ? BlobNames(container, config.BackupBlobRootFolderName + "/") : new List<string>();
                await ActorService().TakeBackupAsync(CancellationToken.None);
                // Single fails the test unless each backup adds exactly one blob. The segment
                // third from the end of its path is the kind ("f" or "i") and the segment second
                // from the end is the chain id.
                var added = BlobNames(container, config.BackupBlobRootFolderName + "/").Except(before).Single().Split('/');
                kinds.Add((added[added.Length - 3], added[added.Length - 2]));
            }

            var pattern = string.Concat(kinds.Select(k => k.Kind));
            Assert.Contains("fiiif", pattern);
            for (var i = 1; i < kinds.Count; i++)
            {
                // An incremental that follows a full backup must land in that full backup's chain
                // folder, and every full backup must start a different chain.
                if (kinds[i].Kind == "i" && kinds[i - 1].Kind == "f") Assert.Equal(kinds[i - 1].Chain, kinds[i].Chain);
                if (kinds[i].Kind == "f") Assert.NotEqual(kinds[i - 1].Chain, kinds[i].Chain);
            }
            var librarian = BlobNames(container, config.LibrarianBlobName).Single(n => n.Contains("scheduledserviceactor"));
            // The librarian blob for this actor service must name the newest full backup's chain
            // as ActiveBackupID.
            Assert.Equal(kinds.Last(k => k.Kind == "f").Chain, JsonConvert.DeserializeObject<dynamic>(container.GetBlockBlobReference(librarian).DownloadText()).ActiveBackupID.ToString());
        }

        [Fact]
        public async Task ActorStateComesBackFromTheNewestBackupAfterRestart()
        {
            // The script writes 'last' on each run, with runs every second by default;
            // WaitForAsync waits up to 30 seconds for the first write.
            var serviceID = (string)(await _cluster.CreateScheduledServiceAsync("restored-" + Guid.NewGuid().ToString("N"),
                "await this.saveState('last', 'run at ' + Date.now());"))["data"];
            var actor = ClusterFixture.Actor(serviceID);
            await ClusterFixture.WaitForAsync(() => actor.GetSerializedStateValue("last"), v => v != null);
            // Stopping the service keeps later runs from overwriting 'last', so the value read
            // next can be compared after the restart.
            await _cluster.PostAsync("api/srvmanager/stopbussvc", new { appUri = ClusterFixture.AppUri, serviceID });
            var saved = await actor.GetSerializedStateValue("last");
            var statusKey = (await actor.GetStateKeys()).Single(k => k.StartsWith("~LastStatus~"));

            // These temp folders are compared at the end, so the backup and restore must leave no
            // extra directories behind.
            var tempFolders = Directory.GetDirectories(FabricRuntime.GetActivationContext().TempDirectory);
            await ActorService().TakeBackupAsync(CancellationToken.None);
            // State read after this point must come from the newest backup, because the replicas
            // open again.
            await LocalCluster.RestartAsync();

            Assert.Equal(saved, await actor.GetSerializedStateValue("last"));
            // The stored status must come back as it was saved at the stop: Stopped, with a
            // successful last run.
            var status = (await actor.GetSerializedStateValue(statusKey)).Deserialize<ServiceOperationalStatus>();
            Assert.Equal(ServiceStatus.Stopped, status.Status);
            Assert.Equal(ExecutionResult.Success, status.LastResult);
            Assert.NotNull(await _cluster.ScheduledServiceAsync(serviceID)); // the service manager's replica opened again with it

            var config = await ActorService().GetBackupConfiguration();
            // After the restore no librarian blob for this actor service may remain.
            Assert.DoesNotContain(BlobNames(Container(config), config.LibrarianBlobName), n => n.Contains("scheduledserviceactor"));
            Assert.Equal(tempFolders, Directory.GetDirectories(FabricRuntime.GetActivationContext().TempDirectory));
        }

        [Fact]
        public async Task ConfigurationZipInBlobStorageIsAppliedAndApplicationIsFound()
        {
            var id = "blob-" + Guid.NewGuid().ToString("N");
            // This anonymous object has the shape of configuration.json that the update reads; a
            // 3600-second interval keeps the job from running again during the test.
            var configuration = new { ScheduledServices = new[] { new { ServiceID = id, ServiceName = id, Job = new { JobScript = "return 1;", JobSchedule = new { IntervalSeconds = 3600 } } } } };
            var container = CloudStorageAccount.Parse(StorageConnectionString).CreateCloudBlobClient().GetContainerReference("configurations");
            await container.CreateIfNotExistsAsync();
            var zip = ClusterFixture.Zip(new Dictionary<string, string> { ["configuration.json"] = JsonConvert.SerializeObject(configuration) });
            await container.GetBlockBlobReference("app/config.zip").UploadFromByteArrayAsync(zip, 0, zip.Length);

            using (var client = new BusServicesClientProxy())
            {
                await client.UpdateAppConfigurationFromBlob(ClusterFixture.AppUri, StorageConnectionString, "configurations", "app/config.zip", false, CancellationToken.None);
                // Listed service IDs carry the "ScheduledServiceActor:" prefix in front of the
                // configured id, and Single fails if the service is missing or listed twice.
                var svc = (await client.GetServiceListAsync(ClusterFixture.AppUri, CancellationToken.None)).Data.Single(s => s.Service.ServiceID == "ScheduledServiceActor:" + id);
                Assert.False(svc.Service.Job.StopRequested);
                Assert.Equal(ServiceStatus.Running, svc.ReportedStatus.Status);

                var app = await client.GetApplicationInfoAsync(ClusterFixture.AppUri);
                Assert.Equal("SolviLix.Platform.BusinessServicesAppType", app.ApplicationTypeName);
                Assert.Equal("1.0.0", app.ApplicationTypeVersion);
                // The service is deleted so it does not stay in the cluster that later tests
                // share.
                await client.DeleteBusServiceAsync(ClusterFixture.AppUri, svc.Service.ServiceID);
            }
        }

        [Fact]
        public async Task ConfigurationProviderReloadsChangedSettings()
        {
            var provider = new ServiceFabricConfigurationProvider("Config");
            // Settings are flattened into "Section:Parameter" keys.
            Assert.Equal("3", provider.Data["Backup:MaxIncrementalBackups"]);
            Assert.True(provider.Data.ContainsKey("BusinessServiceActor:ServiceRetryMaxCount"));

            var file = Path.Combine(Directory.GetCurrentDirectory(), "Config", "Settings.xml");
            var original = File.ReadAllText(file);
            var changed = new TaskCompletionSource<bool>();
            provider.ConfigurationPackageModifiedEvent += (s, e) => changed.TrySetResult(true);
            try
            {
                // The edit changes MaxIncrementalBackups from 3 to 5 and removes the
                // ServiceRetryMaxCount parameter entirely. This checks both a changed value and a
                // removed key after the reload.
                File.WriteAllText(file, original.Replace("\"MaxIncrementalBackups\" Value=\"3\"", "\"MaxIncrementalBackups\" Value=\"5\"")
                    .Replace("<Parameter Name=\"ServiceRetryMaxCount\" Value=\"3\" />", ""));
                // WhenAny with a 10-second delay makes the test fail, rather than hang, if the
                // change event never comes.
                Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(10000)));
                Assert.Equal("5", provider.Data["Backup:MaxIncrementalBackups"]);
                Assert.False(provider.Data.ContainsKey("BusinessServiceActor:ServiceRetryMaxCount"));
            }
            finally
            {
                // Settings.xml is written back even when an assertion fails, because other tests
                // read MaxIncrementalBackups as 3.
                File.WriteAllText(file, original);
            }
        }
    }
}
