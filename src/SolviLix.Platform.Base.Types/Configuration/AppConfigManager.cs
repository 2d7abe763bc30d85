/*
 * Builds a read-only settings object from a flat dictionary whose keys take the form
 * "Section:Parameter", serving both the backup and the business-service-actor configuration
 * interfaces. The constructor first fixes the matching and parsing settings, then reads each key
 * through Get, which scans the dictionary for a key that matches under IgnoreCase. Numbers and the
 * timeout are parsed with the invariant culture, so values like "1.5" or "00:01:30" mean the same
 * on every machine locale.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;

namespace SolviLix.Platform.Base.Types.Configuration
{
    public class AppConfigPackage : IBackupConfiguration, IBusnessServiceActorConfiguration
    {
        /// <summary>
        /// Takes the values from configuration data keyed "Section:Parameter" (ServiceFabricConfigurationProvider.Data).
        /// </summary>
        public AppConfigPackage(IDictionary<string, string> data)
        {
            // These two must be set before any Get call, because Get reads IgnoreCase and the
            // parses use Culture; with IgnoreCase true, a key "backup:zipbuffersize" still
            // matches.
            IgnoreCase = true;
            Culture = CultureInfo.InvariantCulture;

            // A missing key makes Get return null and int.Parse then throws, so every numeric
            // setting and the timeout are required, while the string settings simply come out
            // null.
            ZipBufferSize = int.Parse(Get(data, "Backup:ZipBufferSize"), Culture);
            StorageConnectionString = Get(data, "Backup:StorageConnectionString");
            ContainerName = Get(data, "Backup:ContainerName");
            LibrarianBlobName = Get(data, "Backup:LibrarianBlobName");
            BackupBlobRootFolderName = Get(data, "Backup:BackupBlobRootFolderName");
            MaxIncrementalBackups = int.Parse(Get(data, "Backup:MaxIncrementalBackups"), Culture);

            ServiceRetryIntervalMillisec = int.Parse(Get(data, "BusinessServiceActor:ServiceRetryIntervalMillisec"), Culture);
            ServiceRetryMaxCount = int.Parse(Get(data, "BusinessServiceActor:ServiceRetryMaxCount"), Culture);
            // TimeSpan text such as "00:01:30" parses to 90 seconds.
            ServiceTransactionTimeout = TimeSpan.Parse(Get(data, "BusinessServiceActor:ServiceTransactionTimeout"), Culture);
        }

        private string Get(IDictionary<string, string> data, string key)
        {
            var comparison = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // When nothing matches, FirstOrDefault yields a default pair whose Value is null; the
            // search is a linear scan, and if several keys differ only in case, the first in
            // enumeration order wins.
            return data.FirstOrDefault(kv => string.Equals(kv.Key, key, comparison)).Value;
        }

        public int ZipBufferSize { get; }

        public string StorageConnectionString { get; }

        public string ContainerName { get; }

        public string LibrarianBlobName { get; }

        public string BackupBlobRootFolderName { get; }
		
		public int MaxIncrementalBackups { get; }
        
        public bool IgnoreCase { get; }

        public CultureInfo Culture { get; }

        public int ServiceRetryIntervalMillisec { get; }

        public int ServiceRetryMaxCount { get; }

        public TimeSpan ServiceTransactionTimeout { get; }
    }
}
