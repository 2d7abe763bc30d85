/*
 * Chooses between full and incremental backups of actor state, sends each finished backup folder
 * to ServiceBackupManager for upload to blob storage, and restores the newest full backup chain
 * when data loss occurs. TakeBackupAsync reads the active chain ID that BackupBlobManager keeps
 * and then starts the backup. The backup run calls BackupCallbackAsync, which archives the folder;
 * for a full backup, archiving also makes the new ID the active chain. OnDataLossAsync rebuilds
 * the most recent full chain in a temp folder, restores from it, and then clears the active chain,
 * so the next backup starts a new full chain. Every call builds its own BackupBlobManager from the
 * service name and partition ID, so each partition keeps separate chains.
 */
using SolviLix.Platform.SF.ActorsBase.Interfaces;
using Microsoft.ServiceFabric.Actors.Runtime;
using System.Fabric;
using System;
using SolviLix.Platform.Base.Types.Configuration;
using Microsoft.ServiceFabric.Data;
using System.Threading.Tasks;
using System.Threading;
using SolviLix.Platform.SF.ActorsBase.ActorContracts;
using SolviLix.Platform.Common.Backup;
using System.IO;
using System.Linq;
using Microsoft.Azure.Storage.Blob;
using SolviLix.Platform.Base.Backup;
using SolviLix.Platform.Base.Types.Exceptions;

namespace SolviLix.Platform.SF.ActorsBase.Backup
{
    /// <summary>
    /// The base always receives a new KvsActorStateProvider built here, so backups and restores run
    /// against that provider regardless of the constructor arguments.
    /// </summary>
    public class BackupActorService : ActorService, IBackupActorService
    {
        private readonly IBackupConfiguration _config;
        private readonly StatefulServiceContext _context;

        public BackupActorService(IBackupConfiguration config,
            StatefulServiceContext context,
            ActorTypeInformation actorTypeInfo,
            Func<ActorService, Microsoft.ServiceFabric.Actors.ActorId, ActorBase> actorFactory = null,
            Func<ActorBase, IActorStateProvider, IActorStateManager> stateManagerFactory = null,
            ActorServiceSettings settings = null)
            : base(context, actorTypeInfo, actorFactory, stateManagerFactory, new KvsActorStateProvider(true), settings)
        {
            _config = config;
            _context = context;
        }


        public Task<BackupConfigurationContract> GetBackupConfiguration()
        {
            var retval = new BackupConfigurationContract(_config);
            return Task.FromResult(retval);
        }


        public async Task TakeBackupAsync(CancellationToken cancellationToken)
        {
            var blobMgr = new BackupBlobManager(_config, _context.ServiceName, _context.PartitionId);
            // A null or blank ID means no full backup has been confirmed, or the chain was cleared
            // after a restore.
            var backupID = await blobMgr.GetActiveBackupIDAsync(cancellationToken);

            if (string.IsNullOrWhiteSpace(backupID))
            {
                //Take a full backup
                await base.BackupAsync(new BackupDescription(BackupOption.Full, BackupCallbackAsync));
            }
            else
            {

                //Count the number of incremental backups in the current chain
                var blobs = await blobMgr.ListBackupBlobsAsync(backupID, cancellationToken);

                // The list holds the chain's full blob plus its incrementals. With
                // MaxIncrementalBackups = 3, a full blob and 2 incrementals give 3, which is not
                // more than 3, so an incremental is taken. A full blob and 3 incrementals give 4,
                // so a new full chain starts. An empty list means the active chain's full blob is
                // absent, which also forces a full backup.
                if (blobs == null || !blobs.Any() || blobs.Count > _config.MaxIncrementalBackups)
                {
                    //Take a full backup
                    await base.BackupAsync(new BackupDescription(BackupOption.Full, BackupCallbackAsync));
                }
                else
                {
                    //Take an incremental backup
                    await base.BackupAsync(new BackupDescription(BackupOption.Incremental, BackupCallbackAsync));
                }
            }
        }


        /// <summary>
        /// Backup Callback
        /// </summary>
        /// <param name="backupInfo"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<bool> BackupCallbackAsync(BackupInfo backupInfo, CancellationToken cancellationToken)
        {
            var blobMgr = new BackupBlobManager(_config, _context.ServiceName, _context.PartitionId);
            // Archiving zips straight into a blob stream; only restore needs the code package temp
            // directory.
            var backupMgr = new ServiceBackupManager(_config, blobMgr, _context.CodePackageActivationContext.TempDirectory);

            //Archive
            await backupMgr.ArchiveBackupAsync(backupInfo.Directory, backupInfo.Option == BackupOption.Incremental, cancellationToken);

            // Returning true reports the backup as handled to the BackupAsync call.
            return true;
        }



        protected override async Task<bool> OnDataLossAsync(RestoreContext restoreCtx, CancellationToken cancellationToken)
        {
            IBackupBlobManager blobMgr = new BackupBlobManager(_config, _context.ServiceName, _context.PartitionId);
            var backupMgr = new ServiceBackupManager(_config, blobMgr, _context.CodePackageActivationContext.TempDirectory);

            //Check for any backup
            var backupID = await blobMgr.GetBackupIDToRestoreAsync(cancellationToken);
            // With no full backup in storage, returning false tells the runtime that state was
            // left unchanged.
            if (string.IsNullOrWhiteSpace(backupID)) return false;

            await RestoreBackup(restoreCtx, blobMgr, backupMgr, backupID, cancellationToken);

            // Returning true tells the runtime that the state was replaced from backup.
            return true;
        }


        private static async Task RestoreBackup(RestoreContext restoreCtx, IBackupBlobManager blobMgr, ServiceBackupManager backupMgr, string backupID, CancellationToken cancellationToken)
        {
            //Restore
            //This could possibly throw an exception
            var tempLocation = await backupMgr.RestoreToTempLocationAsync(backupID, cancellationToken);
            // An empty location means nothing was rebuilt, so restoring from it is not attempted.
            if (string.IsNullOrWhiteSpace(tempLocation)) throw new SolviLixBackupRestoreException($"Can't find backup {backupID}.");

            //Restore actors state
            var restoreDescription = new RestoreDescription(tempLocation, RestorePolicy.Force);
            // The finally block deletes the temp folder whether or not the restore throws, so no
            // rebuilt copy is left on disk.
            try
            {
                await restoreCtx.RestoreAsync(restoreDescription);
            }
            finally
            {
                //Remove the restore location
                Directory.Delete(tempLocation, true);
            }

            //The only reason to reach this line is a successful restore
            //Reset active backup
            await blobMgr.ResetActiveBackupAsync(cancellationToken);
        }
    }

}
