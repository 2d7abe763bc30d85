// STAND-IN: Service Fabric is a cluster host that no package registry serves. This folder is a plain
// in-process local cluster with only the System.Fabric / Microsoft.ServiceFabric.* members that the
// SolviLix code calls, under Service Fabric's own namespaces. It is not Service Fabric.
using System.Collections.ObjectModel;
using System.Fabric.Description;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace System.Fabric
{
    public class FabricException : Exception
    {
        public FabricException(string message) : base(message) { }
    }

    public class FabricElementNotFoundException : FabricException
    {
        public FabricElementNotFoundException(string message) : base(message) { }
    }

    public class FabricElementAlreadyExistsException : FabricException
    {
        public FabricElementAlreadyExistsException(string message) : base(message) { }
    }

    public sealed class NodeContext
    {
        public string NodeName { get; internal set; }
    }

    public abstract class ServiceContext
    {
        public Uri ServiceName { get; internal set; }
        public string ServiceTypeName { get; internal set; }
        public Guid PartitionId { get; internal set; }
        public long ReplicaOrInstanceId { get; internal set; }
        public CodePackageActivationContext CodePackageActivationContext { get; internal set; }
        public NodeContext NodeContext { get; internal set; }
    }

    public sealed class StatefulServiceContext : ServiceContext
    {
        public long ReplicaId => ReplicaOrInstanceId;
    }

    public sealed class StatelessServiceContext : ServiceContext
    {
        public long InstanceId => ReplicaOrInstanceId;
    }

    public sealed class PackageModifiedEventArgs<TPackage> : EventArgs
    {
        public TPackage OldPackage { get; internal set; }
        public TPackage NewPackage { get; internal set; }
    }

    public sealed class ConfigurationPackage
    {
        public ConfigurationSettings Settings { get; internal set; }
    }

    /// <summary>Reads configuration packages from &lt;working dir&gt;/&lt;package&gt;/Settings.xml and watches them.</summary>
    public class CodePackageActivationContext
    {
        private FileSystemWatcher _watcher;

        public string ApplicationName { get; internal set; }
        public string ApplicationTypeName { get; internal set; }
        public string TempDirectory { get; internal set; }

        public event EventHandler<PackageModifiedEventArgs<ConfigurationPackage>> ConfigurationPackageModifiedEvent
        {
            add { StartWatching(); _modified += value; }
            remove { _modified -= value; }
        }

        private EventHandler<PackageModifiedEventArgs<ConfigurationPackage>> _modified;

        public ConfigurationPackage GetConfigurationPackageObject(string packageName)
        {
            var file = Path.Combine(Directory.GetCurrentDirectory(), packageName, "Settings.xml");
            var settings = new ConfigurationSettings();
            foreach (var sect in XDocument.Load(file).Root.Elements().Where(e => e.Name.LocalName == "Section"))
            {
                var section = new ConfigurationSection { Name = (string)sect.Attribute("Name") };
                foreach (var par in sect.Elements().Where(e => e.Name.LocalName == "Parameter"))
                {
                    section.Parameters.Add(new ConfigurationProperty
                    {
                        Name = (string)par.Attribute("Name"),
                        Value = (string)par.Attribute("Value"),
                        IsEncrypted = (bool?)par.Attribute("IsEncrypted") ?? false
                    });
                }
                settings.Sections.Add(section);
            }
            return new ConfigurationPackage { Settings = settings };
        }

        private void StartWatching()
        {
            if (_watcher != null) return;
            // The event is raised for any edit of a Settings.xml file under the working directory,
            // nested folders included, and the package is named after the file's parent folder.
            // Service Fabric raises it only when an upgrade replaces a configuration package.
            _watcher = new FileSystemWatcher(Directory.GetCurrentDirectory(), "Settings.xml") { IncludeSubdirectories = true };
            _watcher.Changed += (s, e) =>
            {
                try
                {
                    Threading.Thread.Sleep(200); // let the writer finish
                    var package = GetConfigurationPackageObject(Path.GetFileName(Path.GetDirectoryName(e.FullPath)));
                    // OldPackage is left null, whereas Service Fabric fills in both packages. A
                    // single save can also raise several Changed events and so reload more than
                    // once.
                    _modified?.Invoke(this, new PackageModifiedEventArgs<ConfigurationPackage> { NewPackage = package });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Configuration package reload failed: " + ex.Message);
                }
            };
            _watcher.EnableRaisingEvents = true;
        }
    }

    public static class FabricRuntime
    {
        public static CodePackageActivationContext GetActivationContext()
        {
            return LocalCluster.ActivationContext;
        }
    }
}

namespace System.Fabric.Description
{
    public sealed class ConfigurationProperty
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
        public bool IsEncrypted { get; internal set; }

        /// <summary>The stand-in holds no certificates: an encrypted value is handed back as it is written.</summary>
        public SecureString DecryptValue()
        {
            var secure = new SecureString();
            foreach (var c in Value ?? "") secure.AppendChar(c);
            return secure;
        }
    }

    public sealed class ConfigurationSection
    {
        public string Name { get; internal set; }
        public KeyedByName<ConfigurationProperty> Parameters { get; } = new KeyedByName<ConfigurationProperty>(p => p.Name);
    }

    public sealed class ConfigurationSettings
    {
        public KeyedByName<ConfigurationSection> Sections { get; } = new KeyedByName<ConfigurationSection>(s => s.Name);
    }

    public sealed class KeyedByName<T> : KeyedCollection<string, T>
    {
        private readonly Func<T, string> _key;

        internal KeyedByName(Func<T, string> key) { _key = key; }

        protected override string GetKeyForItem(T item) => _key(item);
    }

    public abstract class PartitionSchemeDescription { }

    public sealed class SingletonPartitionSchemeDescription : PartitionSchemeDescription { }

    public abstract class ServiceDescription
    {
        public Uri ApplicationName { get; set; }
        public Uri ServiceName { get; set; }
        public string ServiceTypeName { get; set; }
        public PartitionSchemeDescription PartitionSchemeDescription { get; set; }
    }

    public sealed class StatelessServiceDescription : ServiceDescription
    {
        public int InstanceCount { get; set; }
    }

    public sealed class DeleteServiceDescription
    {
        public DeleteServiceDescription(Uri serviceName) { ServiceName = serviceName; }

        public Uri ServiceName { get; }
    }

    public sealed class ApplicationQueryDescription
    {
        public string ApplicationTypeNameFilter { get; set; }
        public string ContinuationToken { get; set; }
    }

    public sealed class ServiceQueryDescription
    {
        public ServiceQueryDescription(Uri applicationName) { ApplicationName = applicationName; }

        public Uri ApplicationName { get; }
        public string ServiceTypeNameFilter { get; set; }
        public string ContinuationToken { get; set; }
    }
}

namespace System.Fabric.Health
{
    public enum HealthState { Invalid = 0, Ok = 1, Warning = 2, Error = 3, Unknown = 65535 }
}
