/*
 * Base for configuration providers that copy a Service Fabric configuration package into a flat,
 * thread-safe dictionary and raise an event on reload. The constructor loads once and subscribes
 * to the activation context's package-change event. On each change it runs Load again, stamps
 * Version with the current UTC ticks, and raises ConfigurationPackageModifiedEvent. Subclasses
 * implement Load to fill Data.
 */
using System.Fabric;
using System;
using System.Collections.Concurrent;
using SolviLix.Platform.Common.Configuration;
using System.Runtime.InteropServices;
using System.Security;

namespace SolviLix.Platform.SF.ActorsBase.Configuration
{
    /// <summary>
    /// Provides an abstract class to implement specifc Configuration providers (used by Service Fabric)
    /// </summary>
    public abstract class ServiceFabricConfigProviderBase : ISFConfigurationProvider
    {

        protected readonly string _packageName;
        protected readonly CodePackageActivationContext _context;

        /// <summary>
        /// When Data was last loaded.
        /// </summary>
        public string Version { get; set; } = DateTime.UtcNow.Ticks.ToString();


        /// <summary>
        /// A dictionary of values keyed by section and property
        /// </summary>
        public ConcurrentDictionary<string, string> Data { get; private set; }

        public event EventHandler ConfigurationPackageModifiedEvent;


        public ServiceFabricConfigProviderBase(string packageName)
        {
            Data = new ConcurrentDictionary<string, string>();
            this._packageName = packageName;

            _context = FabricRuntime.GetActivationContext();
            _context.ConfigurationPackageModifiedEvent += (sender, e) =>
            {
                Load();
                this.NotifyOnChange();
            };

            // Load runs inside this constructor, before any subclass constructor body, so a
            // subclass Load can rely only on Data, _packageName and _context.
            Load();
            this.NotifyOnChange();
        }


        public abstract void Load();


        private void NotifyOnChange()
        {
            // Version changes on every notification, even when no value actually changed.
            Version = DateTime.UtcNow.Ticks.ToString();
            this.ConfigurationPackageModifiedEvent?.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// SecurString conversion
        /// </summary>
        /// <param name="secureString"></param>
        /// <returns></returns>
        static string SecureStringToString(SecureString secureString)
        {
            // The unmanaged copy of the secret is zeroed and freed in finally, even if the
            // conversion throws.
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }

}
