using System.Configuration;
using System.Globalization;

namespace SolviLix.Platform.Base.Types.Configuration
{
    public class AppConfigPackage : IBackupConfiguration
    {
        public int ZipBufferSize { get; }

        public string StorageConnectionString { get; }

        public string ContainerName { get; }

        public string LibrarianBlobName { get; }

        public string BackupBlobRootFolderName { get; }
		
		public int MaxIncrementalBackups { get; }
        
        public bool IgnoreCase { get; }

        public CultureInfo Culture { get; }
    }
}
