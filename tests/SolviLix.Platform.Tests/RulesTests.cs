/*
 * Unit tests that need no cluster: schedule next-run calculation, unpacking a configuration zip,
 * string contracts and partition keys, service URL parsing, node pointers, actor info conversion
 * and a backup zip round trip. Each test builds its input in memory and asserts on the returned
 * values. ClusterFixture.Zip turns a path-to-text map into archive bytes. Only the zipper test
 * touches the disk, under a fresh temp folder that it deletes at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Query;
using Newtonsoft.Json;
using SolviLix.Platform.Base.Backup;
using SolviLix.Platform.Base.Types.Exceptions;
using SolviLix.Platform.Base.Types.Nodes;
using SolviLix.Platform.Client.ObjectsBrowser;
using SolviLix.Platform.Common;
using SolviLix.Platform.Common.Configuration;
using SolviLix.Platform.Common.Services;
using SolviLix.Platform.SF.ActorsBase;
using Xunit;

namespace SolviLix.Platform.Tests
{
    public class RulesTests
    {
        [Fact]
        public void NextRunFollowsCronWithOrWithoutSecondsThenIntervalThenNothing()
        {
            // With both set, the cron string wins over IntervalSeconds: the result lands on a
            // minute divisible by 5 at second 0, not 10 seconds ahead. A five-field cron has no
            // seconds field, so second is 0.
            var minute = new ScheduleDefinition { CronString = "*/5 * * * *", IntervalSeconds = 10 }.CalculateNextRun().Value;
            Assert.True(minute.Minute % 5 == 0 && minute.Second == 0 && minute > DateTime.UtcNow);

            // Six fields padded with spaces are accepted, and the first field is read as seconds,
            // so the next run is at second 30 within the coming minute.
            var seconds = new ScheduleDefinition { CronString = " 30 * * * * * " }.CalculateNextRun().Value;
            Assert.Equal(30, seconds.Second);
            Assert.InRange(seconds - DateTime.UtcNow, TimeSpan.Zero, TimeSpan.FromSeconds(60));

            // Without a cron the interval counts from now; the 9 to 10 second range allows for the
            // time spent between the call and the check.
            var interval = new ScheduleDefinition { IntervalSeconds = 10 }.CalculateNextRun().Value;
            Assert.InRange(interval - DateTime.UtcNow, TimeSpan.FromSeconds(9), TimeSpan.FromSeconds(10));

            // With neither a cron nor an interval there is no next run, and null is returned
            // instead of a time.
            Assert.Null(new ScheduleDefinition().CalculateNextRun());
            // An unparsable cron throws rather than falling back to the interval or to null.
            Assert.ThrowsAny<Exception>(() => new ScheduleDefinition { CronString = "bad cron" }.CalculateNextRun());
        }

        [Fact]
        public void ZipArchiveSplitsServicesScriptsAndCustomFiles()
        {
            // The anonymous object serializes to the JSON shape that UnpackZipArchive reads from
            // configuration.json.
            var configuration = new
            {
                ScheduledServices = new[] { new { ServiceID = "s1", Job = new { JobScript = "return 1;", JobSchedule = new { CronString = "* * * * *" } } } },
                ListeningServices = new[] { new { ServiceName = "l1", InstanceCount = 2 } }
            };
            // Entries under scripts/ are meant to become script files, and other entries apart
            // from configuration.json custom files, as checked below.
            var zip = ClusterFixture.Zip(new Dictionary<string, string>
            {
                ["configuration.json"] = JsonConvert.SerializeObject(configuration),
                ["scripts/lib/a.js"] = "a",
                ["scripts/b.js"] = "b",
                ["data/c.txt"] = "c"
            });

            var appConfig = new ApplicationConfigurationProvider().UnpackZipArchive(zip);

            Assert.Equal("* * * * *", appConfig.ScheduledServices.Single().Job.JobSchedule.CronString);
            Assert.Equal(2, appConfig.ListeningServices.Single().InstanceCount);
            // Script paths lose the scripts/ prefix and keep archive order, so lib/a.js comes
            // before b.js.
            Assert.Equal(new[] { "lib/a.js", "b.js" }, appConfig.ScriptFiles.Select(f => f.FullPath));
            Assert.Equal("a", Encoding.UTF8.GetString(appConfig.ScriptFiles[0].Content));
            // Custom files keep their full archive path, data/ prefix included.
            Assert.Equal("data/c.txt", appConfig.CustomFiles.Single().FullPath);
        }

        [Fact]
        public void ContractsSerializeCutAndPartitionLikeActorIds()
        {
            // Only status, last result and the error set by the initializer are compared after the
            // round trip; the date and "m" are not checked.
            var status = new ServiceOperationalStatus(ServiceStatus.Running, ExecutionResult.Failure, new DateTime(2026, 1, 2), "m") { LastExecutionError = "e" };
            var copy = status.ToStringContract().Deserialize<ServiceOperationalStatus>();
            Assert.Equal((ServiceStatus.Running, ExecutionResult.Failure, "e"), (copy.Status, copy.LastResult, copy.LastExecutionError));

            // The serialized text is cut to the given length: 50 x's serialize to more than 10
            // characters and come back as exactly 10.
            Assert.Equal(10, new string('x', 50).ToLimitedStringContract(10).Length);
            // With no length given, the default limit applies to long input.
            Assert.Equal(ContractExtensions.DefaultStringContractLength, new string('x', 5000).ToLimitedStringContract().Length);

            var uri = "fabric:/App/ListeningService:ABC";
            // With false, the key equals that of an ActorId built from the lowercased URI, so a
            // listening service lands on the same partition as an actor with that id; the next
            // line shows the input's case makes no difference.
            Assert.Equal(new ActorId(uri.ToLowerInvariant()).GetPartitionKey(), uri.ToPartitionKey(false));
            Assert.Equal(uri.ToLowerInvariant().ToPartitionKey(false), uri.ToPartitionKey(false));
            // Passing true gives a different key for the same URI.
            Assert.NotEqual(uri.ToPartitionKey(true), uri.ToPartitionKey(false));
        }

        [Fact]
        public void UtilsSplitServiceUrlsAndRejectWrongInput()
        {
            // The type name is what follows the application URL and its slash.
            Assert.Equal("Service1", Utils.GetServiceTypeName("fabric:/App/Web", "fabric:/App/Web/Service1"));
            // A service URL outside the given application throws the platform exception, and a
            // blank application URL throws ArgumentNullException.
            Assert.Throws<SolviLixGeneralException>(() => Utils.GetServiceTypeName("fabric:/App/Web", "fabric:/Other/Service1"));
            Assert.Throws<ArgumentNullException>(() => Utils.GetServiceTypeName(" ", "fabric:/App/Web/Service1"));
            // Given only the service URL, the last segment is the type name and the rest is the
            // application URL.
            Assert.Equal("Service1", Utils.GetServiceTypeName("fabric:/App/Web/Service1"));
            Assert.Equal("fabric:/App/Web", Utils.GetAppUrl("fabric:/App/Web/Service1"));
            // The service URI is the application URL plus the part of the actor id before the
            // colon.
            Assert.Equal(new Uri("fabric:/App/ScheduledServiceActor"), Utils.GetServiceUri("fabric:/App", "ScheduledServiceActor:abc"));
            Assert.Equal("ScheduledServiceActor:abc", new ActorId("ScheduledServiceActor:abc").ToActorStringPointer());
            // Only string actor ids convert to a pointer; a long id throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new ActorId(5).ToActorStringPointer());
        }

        /// <summary>
        /// Text before the first colon becomes Service even when nothing follows the colon; no
        /// colon, or nothing before it, gives null. ID stays the input unchanged in every case.
        /// </summary>
        [Theory]
        [InlineData("Svc:123", "Svc")]
        [InlineData("Svc:", "Svc")]
        [InlineData("Svc", null)]
        [InlineData(":123", null)]
        public void NodePointerTakesTheServiceBeforeTheFirstColon(string pointer, string service)
        {
            var nodePointer = new NodePointer(pointer);
            Assert.Equal(pointer, nodePointer.ID);
            Assert.Equal(service, nodePointer.Service);
        }

        [Fact]
        public void NodePointerRefusesAnEmptyPointer()
        {
            // A whitespace-only pointer counts as empty.
            Assert.Throws<ArgumentNullException>(() => new NodePointer(" "));
        }

        [Fact]
        public void ActorInfoKeepsEachKindOfId()
        {
            var guid = Guid.NewGuid();
            // ActorIdString holds the id as text for every kind; only the field matching the kind
            // is set, and a GUID is printed in "D" format.
            var byString = SfActorInfo.FromActorInfo(new ActorInformation(new ActorId("a:b"), true));
            var byLong = SfActorInfo.FromActorInfo(new ActorInformation(new ActorId(42), false));
            var byGuid = SfActorInfo.FromActorInfo(new ActorInformation(new ActorId(guid), false));

            Assert.Equal(("a:b", SfActorIdKind.String, "a:b", true), (byString.ActorIdString, byString.ActorID.Kind, byString.ActorID.StringID, byString.IsActive));
            Assert.Equal(("42", 42L, (Guid?)null), (byLong.ActorIdString, byLong.ActorID.LongID.Value, byLong.ActorID.GuidID));
            Assert.Equal((guid.ToString("D"), guid, (string)null), (byGuid.ActorIdString, byGuid.ActorID.GuidID.Value, byGuid.ActorID.StringID));
        }

        [Fact]
        public async Task BackupZipperKeepsTheFolderLayout()
        {
            // A unique temp root keeps runs apart; it is removed at the end only if every
            // assertion passes.
            var root = Path.Combine(Path.GetTempPath(), "zipper-" + Guid.NewGuid().ToString("N"));
            // Parent of source/nested is source, so the zipped folder holds top.txt and the
            // subfolder nested.
            var source = Directory.CreateDirectory(Path.Combine(root, "source", "nested")).Parent.FullName;
            File.WriteAllText(Path.Combine(source, "nested", "state.json"), "{}");
            File.WriteAllText(Path.Combine(source, "top.txt"), "top");
            var zipPath = Path.Combine(root, "backup.zip");
            var zipper = new BackupZipper(4096);

            // The stream is disposed before unzipping, so the archive is complete and closed when
            // it is read back.
            using (var zip = File.Create(zipPath))
                await zipper.ZipFolderToStreamAsync(source, zip, false, CancellationToken.None);
            var target = Path.Combine(root, "target");
            // The stale folder sits in the target beforehand; unzipping with the last argument
            // true removes it, as checked below.
            Directory.CreateDirectory(Path.Combine(target, "stale"));
            zipper.UnzipFolderFromFile(target, zipPath, true);

            // Paths relative to the zipped folder are rebuilt under the target.
            Assert.Equal("{}", File.ReadAllText(Path.Combine(target, "nested", "state.json")));
            Assert.Equal("top", File.ReadAllText(Path.Combine(target, "top.txt")));
            Assert.False(Directory.Exists(Path.Combine(target, "stale")));
            Directory.Delete(root, true);
        }
    }
}
