/*
 * Maps one service partition's backups onto an Azure blob container. It names, lists, uploads and
 * downloads backup zips, and it keeps a small JSON librarian blob that records the active chain
 * ID. Blob names nest the root folder, the formatted service URI and the partition ID, then an f/
 * folder for full archives or an i/ folder for incremental ones, then the backup ID and the start
 * time in ticks. ServiceBackupManager uses CreateBackupBlobName, OpenWriteStreamAsync and
 * ConfirmNewBackupChainAsync to store archives. BackupActorService reads the active ID and uses
 * ListBackupBlobsAsync and GetBackupIDToRestoreAsync for restore.
 */
using SolviLix.Platform.Base.Types.Configuration;
using Microsoft.Azure.Storage;
using System;
using System.Collections.Generic;
using SolviLix.Platform.Common.Backup;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Linq;

namespace SolviLix.Platform.SF.ActorsBase.Backup
{
    internal class BackupBlobManager : IBackupBlobManager
    {

        #region members

        private readonly IBackupConfiguration _config;
        private readonly CloudBlobClient _blobClient;
        private readonly Uri _serviceUri;
        private readonly Guid _partitionID;
        private const string backupFileExtension = ".zip";

        #endregion


        public BackupBlobManager(IBackupConfiguration config, Uri serviceUri, Guid partitionID)
        {
            _config = config;
            _serviceUri = serviceUri;
            _partitionID = partitionID;

            // Parse throws on a malformed connection string, so a bad setting fails when the
            // object is constructed instead of at first storage access.
            var storageAcct = CloudStorageAccount.Parse(_config.StorageConnectionString);
            _blobClient = storageAcct.CreateCloudBlobClient();
        }


        #region public members

        /// <summary>
        /// This overwrites the librarian blob, so only the latest confirmed full backup is active.
        /// Older chains remain in storage, and restore can still find them.
        /// </summary>
        public async Task ConfirmNewBackupChainAsync(string backupID, CancellationToken cancellationToken)
        {
            var bcLbrn = new BackupLibrarian { ActiveBackupID = backupID };
            var backupBlobContainer = _blobClient.GetContainerReference(_config.ContainerName);
            var librarianBlob = backupBlobContainer.GetBlockBlobReference(GetLibrarianBlobName());
            await librarianBlob.UploadTextAsync(JsonConvert.SerializeObject(bcLbrn), cancellationToken);
        }


        private string GetLibrarianBlobName()
        {
            // Example: with LibrarianBlobName "lib", the name is "lib_" plus the formatted URI,
            // "_", and the 32-digit partition ID.
            return $"{_config.LibrarianBlobName}_{FormatServiceUri()}_{FormatPartitionID()}";
        }


        private string FormatServiceUri()
        {
            // Flattens the URI into a single name segment. An AbsoluteUri of "fabric:/App/Svc"
            // becomes "fabric/App/Svc", then "fabric_App_Svc", then "fabric_app_svc".
            return _serviceUri.AbsoluteUri.Replace(":", "").Replace(@"/", "_").Replace(@"\", "_").ToLower();
        }


        private string FormatPartitionID()
        {
            // The "N" format gives 32 hex digits with no hyphens, so the ID adds no separators to
            // the blob name.
            return _partitionID.ToString("N").ToLower();
        }


        public string CreateBackupBlobName(string backupID, DateTime backupTime, bool incremental)
        {
            if (incremental)
            {
                // Example: for ID "abc" at a time with Ticks 638000000000000000, the name is the
                // incremental prefix plus "abc/638000000000000000.zip". ToBackupDescriptor relies
                // on this ID/ticks layout when it parses full backup names.
                return $"{GetIncrementalBackupBlobPrefix()}{backupID}/{backupTime.Ticks}{backupFileExtension}";
            }
            else
            {
                return $"{GetFullBackupBlobPrefix()}{backupID}/{backupTime.Ticks}{backupFileExtension}";
            }
        }


        private string GetFullBackupBlobPrefix()
        {
            return $"{_config.BackupBlobRootFolderName}/{FormatServiceUri()}/{FormatPartitionID()}/f/";
        }


        private string GetIncrementalBackupBlobPrefix()
        {
            return $"{_config.BackupBlobRootFolderName}/{FormatServiceUri()}/{FormatPartitionID()}/i/";
        }


        public async Task DownloadToFileAsync(string blobName, string targetPath, CancellationToken cancellationToken)
        {
            var backupBlobContainer = _blobClient.GetContainerReference(_config.ContainerName);
            var blob = backupBlobContainer.GetBlockBlobReference(blobName);
            await blob.DownloadToFileAsync(targetPath, FileMode.Create, cancellationToken);
        }


        public async Task<string> GetActiveBackupIDAsync(CancellationToken cancellationToken)
        {
            var backupBlobContainer = _blobClient.GetContainerReference(_config.ContainerName);
            // Creates the container when it is missing, so the first backup on a fresh account
            // works; the listing methods only check whether the container exists.
            await backupBlobContainer.CreateIfNotExistsAsync(cancellationToken);

            var librarianBlob = backupBlobContainer.GetBlockBlobReference(GetLibrarianBlobName());
            if (await librarianBlob.ExistsAsync(cancellationToken))
            {
                var json = await librarianBlob.DownloadTextAsync(cancellationToken);
                var bcLbrn = JsonConvert.DeserializeObject<BackupLibrarian>(json);
                return bcLbrn.ActiveBackupID;
            }

            // Null tells TakeBackupAsync to start a full chain.
            return null;

        }


        public async Task<List<BackupDescriptor>> ListAwailableBackupsAsync(CancellationToken cancellationToken)
        {
            var backupBlobContainer = _blobClient.GetContainerReference(_config.ContainerName);

            if (!await backupBlobContainer.ExistsAsync(cancellationToken)) return null;

            // The second argument requests a flat listing, which returns every full backup blob of
            // this partition across all chains.
            var lst = backupBlobContainer.ListBlobs(GetFullBackupBlobPrefix(), true);
            // This returns null instead of an empty list; GetBackupIDToRestoreAsync checks for
            // both.
            if (lst == null || !lst.Any()) return null;

            return lst.Select(b => ToBackupDescriptor(b as CloudBlob)).ToList();
        }


        private BackupDescriptor ToBackupDescriptor(CloudBlob blob)
        {
            var prefix = GetFullBackupBlobPrefix();
            // Example: the name is the prefix plus "abc/638000000000000000.zip". Removing the
            // prefix leaves "abc/638000000000000000.zip".
            var name = blob.Name.Substring(prefix.Length);
            // Removing ".zip" and splitting on '/' gives ["abc", "638000000000000000"].
            // Int64.Parse throws for any name that does not follow this layout.
            var strParts = name.Substring(0, name.Length - backupFileExtension.Length).Split(new[] { '/' });

            return new BackupDescriptor
            {
                BackupID = strParts[0],
                StartDate = new DateTime(Int64.Parse(strParts[1]))
            };

        }


        /// <summary>
        /// Returns the chain's full blob first, then its incrementals in storage listing order. The
        /// list is empty when the container or the full blob is missing, even if incrementals
        /// exist.
        /// </summary>
        public async Task<List<string>> ListBackupBlobsAsync(string backupID, CancellationToken cancellationToken)
        {
            var lst = new List<string>();

            var backupBlobContainer = _blobClient.GetContainerReference(_config.ContainerName);
            if (!await backupBlobContainer.ExistsAsync(cancellationToken)) return lst;

            var fullPrefix = $"{GetFullBackupBlobPrefix()}{backupID}/";
            // Only the first blob under the full prefix is taken; ArchiveBackupAsync gives every
            // full backup a fresh ID.
            var fullBlob = backupBlobContainer.ListBlobs(fullPrefix, true)?.FirstOrDefault();
            if (fullBlob == null) return lst;
            lst.Add((fullBlob as CloudBlob).Name);

            var iPrefix = $"{GetIncrementalBackupBlobPrefix()}{backupID}/";
            var iBlobs = backupBlobContainer.ListBlobs(iPrefix, true);
            if (iBlobs != null)
            {
                foreach (var b in iBlobs)
                {
                    lst.Add((b as CloudBlob).Name);
                }
            }
            return lst;
        }


        public async Task<Stream> OpenWriteStreamAsync(string blobName, CancellationToken cancellationToken)
        {
            var backupBlobContainer = _blobClient.GetContainerReference(_config.ContainerName);
            await backupBlobContainer.CreateIfNotExistsAsync(cancellationToken);
            var blob = backupBlobContainer.GetBlockBlobReference(blobName);
            // The caller must dispose the returned stream; the uploaded blob is committed on
            // disposal.
            return await blob.OpenWriteAsync(cancellationToken);
        }


        /// <summary>
        /// Remove the librarian blob
        /// </summary>
        /// <returns></returns>
        public async Task ResetActiveBackupAsync(CancellationToken cancellationToken)
        {
            var backupBlobContainer = _blobClient.GetContainerReference(_config.ContainerName);
            if (await backupBlobContainer.ExistsAsync(cancellationToken))
            {
                var librarianBlob = backupBlobContainer.GetBlockBlobReference(GetLibrarianBlobName());
                if (await librarianBlob.ExistsAsync(cancellationToken))
                {
                    await librarianBlob.DeleteAsync(cancellationToken);
                }
            }
        }


        /// <summary>
        /// This picks the newest full backup by StartDate across all chains, not the librarian's
        /// active ID. The restore then includes whatever incrementals share that ID.
        /// </summary>
        public async Task<string> GetBackupIDToRestoreAsync(CancellationToken cancellationToken)
        {
            var backups = await ListAwailableBackupsAsync(cancellationToken);
            if (backups == null || !backups.Any()) return null;

            return backups.OrderByDescending(b => b.StartDate).First().BackupID;
        }

        #endregion

    }
}
