/*
 * Turns a backup folder produced by the runtime into a zip blob, and turns a stored chain back
 * into one local folder. ArchiveBackupAsync gives each full backup a new ID and records it as the
 * active chain only after the zip is written; incremental backups join the active chain.
 * RestoreToTempLocationAsync downloads each blob of a chain in the order ListBackupBlobsAsync
 * returns them. It extracts all of them into one fresh folder under the restore temp folder.
 */
using SolviLix.Platform.Base.Types.Configuration;
using System.Threading.Tasks;
using System.Threading;
using SolviLix.Platform.Common.Backup;
using System.IO;
using System.Linq;
using System;
using SolviLix.Platform.Base.Types.Exceptions;
using SolviLix.Platform.Base.Backup;

namespace SolviLix.Platform.SF.ActorsBase.Backup
{
    public class ServiceBackupManager : IBackupManager
    {

        #region members

        private readonly IBackupConfiguration _config;
        private readonly BackupZipper _backupZipper;
        private readonly IBackupBlobManager _blobMgr;
        private readonly string _restoreTempFolder;

        #endregion

        #region CTOR

        public ServiceBackupManager(IBackupConfiguration config, IBackupBlobManager blobMgr, string restoreTempFolder)
        {
            _config = config;
            _restoreTempFolder = restoreTempFolder;
            _blobMgr = blobMgr;
            _backupZipper = new BackupZipper(_config.ZipBufferSize);
        }

        #endregion

        #region public functions

        public async Task ArchiveBackupAsync(string backupFolder, bool incremental, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();


            string backupID;
            if (!incremental)
            {
                backupID = Guid.NewGuid().ToString("N");
            }
            else
            {
                backupID = await _blobMgr.GetActiveBackupIDAsync(cancellationToken);
                // An incremental backup without a confirmed full backup has no chain to join, so
                // it throws instead of writing a blob under an empty ID.
                if (string.IsNullOrWhiteSpace(backupID)) throw new SolviLixBackupRestoreException("Can't find active full backup.");
            }

            var blobName = _blobMgr.CreateBackupBlobName(backupID, DateTime.UtcNow, incremental);
            // Disposing the stream at the end of the using block completes the upload before the
            // chain is confirmed. If zipping throws, confirmation is skipped and the previous
            // chain stays active.
            using (var blobStream = await _blobMgr.OpenWriteStreamAsync(blobName, cancellationToken))
            {
                await _backupZipper.ZipFolderToStreamAsync(backupFolder, blobStream, false, cancellationToken);
            }

            //Confirm active chain
            if (!incremental)
            {
                await _blobMgr.ConfirmNewBackupChainAsync(backupID, cancellationToken);
            }
        }


        public async Task<string> RestoreToTempLocationAsync(string backupID, CancellationToken cancellationToken)
        {
            var blobNames = await _blobMgr.ListBackupBlobsAsync(backupID, cancellationToken);
            if (blobNames == null || !blobNames.Any()) throw new SolviLixBackupRestoreException($"Can't find any backup blobs to restore backupID {backupID}.");

            // A GUID-named subfolder keeps each restore separate from others in the same temp
            // folder.
            var restorePath = Path.Combine(_restoreTempFolder, Guid.NewGuid().ToString("N"));
            foreach (var blobName in blobNames)
            {
                //Download blob
                var zipName = Path.GetFileName(blobName);
                // The zip is downloaded under its blob file name, ticks plus ".zip", and deleted
                // again after extraction.
                var zipPath = Path.Combine(_restoreTempFolder, zipName);
                await _blobMgr.DownloadToFileAsync(blobName, zipPath, cancellationToken);

                //Restore
                _backupZipper.UnzipFolderFromFile(restorePath, zipPath, true);
                File.Delete(zipPath);
            }

            return restorePath;
        }

        #endregion

    }
}
