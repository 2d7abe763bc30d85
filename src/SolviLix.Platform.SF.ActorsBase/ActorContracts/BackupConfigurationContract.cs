/*
 * Carries backup settings as a data contract that can cross remoting boundaries. It is either
 * created empty for deserialization or copied from an IBackupConfiguration. From the storage
 * connection string it keeps only the parsed blob endpoint URL; the string itself is not a member.
 */
using System.Runtime.Serialization;
using Microsoft.Azure.Storage;
using SolviLix.Platform.Base.Types.Configuration;

namespace SolviLix.Platform.SF.ActorsBase.ActorContracts
{
    [DataContract]

    public class BackupConfigurationContract
    {
       public BackupConfigurationContract()
        {
            
        }

        public BackupConfigurationContract(IBackupConfiguration config)
        {
            ZipBufferSize = config.ZipBufferSize;
            ContainerName = config.ContainerName;
            LibrarianBlobName = config.LibrarianBlobName;
            BackupBlobRootFolderName = config.BackupBlobRootFolderName;
            MaxIncrementalBackups = config.MaxIncrementalBackups;
            // A null, empty or whitespace connection string leaves BlobStorageUrl null, and a
            // malformed one makes CloudStorageAccount.Parse throw out of the constructor.
            if (!string.IsNullOrWhiteSpace(config.StorageConnectionString))
            {
                var account = CloudStorageAccount.Parse(config.StorageConnectionString);
                BlobStorageUrl = account?.BlobEndpoint?.ToString();
            }
        }

        [DataMember]
        public int ZipBufferSize { get; set; }

        [DataMember]
        public string BlobStorageUrl { get; set; }

        [DataMember]
        public string ContainerName { get; set; }

        [DataMember]
        public string LibrarianBlobName { get; set; }

        [DataMember]
        public string BackupBlobRootFolderName { get; set; }

        [DataMember]
        public int MaxIncrementalBackups { get; set; }
    }
}
