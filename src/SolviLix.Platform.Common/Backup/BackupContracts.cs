/*
 * Declares the backup contracts. The first is a blob-store interface that names, lists, downloads
 * and opens write streams for backup blobs grouped by backup ID, and tracks an active backup ID
 * and one to restore. The second is a manager interface that archives a local folder, full or
 * incremental, and restores a backup ID to a location it returns as a string. Two plain holders
 * carry a backup ID and its start date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolviLix.Platform.Common.Backup
{
    public interface IBackupBlobManager
    {
        Task ConfirmNewBackupChainAsync(string backupID, CancellationToken cancellationToken);

        string CreateBackupBlobName(string backupID, DateTime backupTime, bool incremental);

        Task DownloadToFileAsync(string blobName, string targetPath, CancellationToken cancellationToken);

        Task<string> GetActiveBackupIDAsync(CancellationToken cancellationToken);

        Task<List<BackupDescriptor>> ListAwailableBackupsAsync(CancellationToken cancellationToken);

        Task<List<string>> ListBackupBlobsAsync(string backupID, CancellationToken cancellationToken);

        Task<Stream> OpenWriteStreamAsync(string blobName, CancellationToken cancellationToken);

        Task ResetActiveBackupAsync(CancellationToken cancellationToken);

        Task<string> GetBackupIDToRestoreAsync(CancellationToken cancellationToken);
    }

    public interface IBackupManager
    {
        Task ArchiveBackupAsync(string backupFolder, bool incremental, CancellationToken cancellationToken);

        Task<string> RestoreToTempLocationAsync(string backupID, CancellationToken cancellationToken);
    }

    public class BackupLibrarian
    {
        public string ActiveBackupID { get; set; }
    }

    public class BackupDescriptor
    {
        public string BackupID { get; set; }
        public DateTime StartDate { get; set; }
    }
}
