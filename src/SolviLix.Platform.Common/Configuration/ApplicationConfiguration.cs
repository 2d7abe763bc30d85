/*
 * Turns a zipped configuration package into an ApplicationConfiguration, entirely in memory. Each
 * file entry is read whole, then sorted by its slash-normalized path into one of three places: the
 * service lists from the root JSON file, the script files, or the custom files.
 * ISFConfigurationProvider and ApplicationCommonData are a contract and a holder that the unpacker
 * does not use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using SolviLix.Platform.Common.Services;

namespace SolviLix.Platform.Common.Configuration
{
    public class ApplicationFile
    {
        public string FullPath { get; set; }
        public byte[] Content { get; set; }
    }

    public class ApplicationConfiguration
    {
        /// <summary>
        /// The lists start empty, so a package with no configuration.json or no scripts still
        /// yields non-null lists.
        /// </summary>
        public List<ServiceDescriptor> ScheduledServices { get; set; } = new List<ServiceDescriptor>();
        public List<HostServiceDescriptor> ListeningServices { get; set; } = new List<HostServiceDescriptor>();
        public List<ApplicationFile> ScriptFiles { get; set; } = new List<ApplicationFile>();
        public List<ApplicationFile> CustomFiles { get; set; } = new List<ApplicationFile>();
    }

    public class ApplicationCommonData
    {
        public List<ApplicationFile> ScriptFiles { get; set; }
    }

    public interface ISFConfigurationProvider
    {
        string Version { get; set; }

        ConcurrentDictionary<string, string> Data { get; }

        event EventHandler ConfigurationPackageModifiedEvent;

        void Load();
    }

    /// <summary>
    /// Reads a configuration zip: configuration.json at the root (scheduled and listening services),
    /// script files under scripts/, every other entry a custom file.
    /// </summary>
    public class ApplicationConfigurationProvider
    {
        private const string ConfigurationFileName = "configuration.json";
        private const string ScriptsFolder = "scripts/";

        public ApplicationConfiguration UnpackZipArchive(byte[] zipContent)
        {
            var appConfig = new ApplicationConfiguration();
            using (var archive = new ZipArchive(new MemoryStream(zipContent), ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Backslashes become slashes so zips written with Windows separators still
                    // match the root file name and the scripts/ prefix; for example
                    // scripts\lib\a.js becomes scripts/lib/a.js.
                    var path = entry.FullName.Replace('\\', '/');
                    // Directory entries end with a slash and carry no content.
                    if (path.EndsWith("/"))
                    {
                        continue;
                    }

                    var content = new MemoryStream();
                    using (var entryStream = entry.Open())
                    {
                        entryStream.CopyTo(content);
                    }

                    // This is an exact, case-sensitive match at the root only, so a
                    // configuration.json in a subfolder becomes a custom file. If the zip holds
                    // two root copies, the later one's lists win.
                    if (path == ConfigurationFileName)
                    {
                        using (var reader = new StreamReader(new MemoryStream(content.ToArray())))
                        {
                            // Only the two service lists are taken from the JSON; any script or
                            // custom file lists in it are ignored, and JSON that deserializes to
                            // null leaves both lists empty.
                            var services = JsonConvert.DeserializeObject<ApplicationConfiguration>(reader.ReadToEnd());
                            appConfig.ScheduledServices = services?.ScheduledServices ?? new List<ServiceDescriptor>();
                            appConfig.ListeningServices = services?.ListeningServices ?? new List<HostServiceDescriptor>();
                        }
                    }
                    else if (path.StartsWith(ScriptsFolder))
                    {
                        // The prefix is cut off, so scripts/lib/a.js is stored as lib/a.js. The
                        // match is case-sensitive, so Scripts/a.js lands among the custom files.
                        appConfig.ScriptFiles.Add(new ApplicationFile { FullPath = path.Substring(ScriptsFolder.Length), Content = content.ToArray() });
                    }
                    else
                    {
                        appConfig.CustomFiles.Add(new ApplicationFile { FullPath = path, Content = content.ToArray() });
                    }
                }
            }
            return appConfig;
        }
    }
}
