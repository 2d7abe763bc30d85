/*
 * Declares read-only settings contracts for actor transaction timeouts, backup storage and
 * zipping, and business-service retries, the last two implemented by AppConfigPackage.
 */
using System;

namespace SolviLix.Platform.Base.Types.Configuration
{
    public interface IActorConfiguration
    {
        TimeSpan DefaultTransactionTimeout { get; }
    }

    public interface IBackupConfiguration
    {
        int ZipBufferSize { get; }

        string StorageConnectionString { get; }

        string ContainerName { get; }

        string LibrarianBlobName { get; }

        string BackupBlobRootFolderName { get; }
		
		int MaxIncrementalBackups { get; }
    }

    public interface IBusnessServiceActorConfiguration
    {
        int ServiceRetryIntervalMillisec { get; }

        int ServiceRetryMaxCount { get; }

        TimeSpan ServiceTransactionTimeout { get; }
    }
}
