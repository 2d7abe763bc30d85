/*
 * Fills the base class dictionary from the named configuration package, using keys of the form
 * "Section:Parameter". Each Load first drops keys whose section or parameter no longer exists,
 * then writes every current parameter and decrypts the encrypted ones. After a package update,
 * Data therefore matches the new settings.
 */
using System.Fabric.Description;
using System.Fabric;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace SolviLix.Platform.SF.ActorsBase.Configuration
{
    /// <summary>
    /// Reads Service Fabric Configuration Sections and Properties
    /// Reloads data as it arrives
    /// </summary>
    public class ServiceFabricConfigurationProvider : ServiceFabricConfigProviderBase
    {

        public ServiceFabricConfigurationProvider(string packageName)
            : base(packageName)
        {
        }


        public override void Load()
        {
            // The package is fetched again on every Load, so a reload reads the updated settings.
            ConfigurationPackage _config = _context.GetConfigurationPackageObject(_packageName);
            this.RemoveDeleted(_config.Settings);
            foreach (var sect in _config.Settings.Sections)
            {
                foreach (var param in sect.Parameters)
                {
                    // Example: parameter "Conn" in section "Db" is stored under "Db:Conn".
                    // Encrypted values are stored as decrypted plain strings.
                    this.Data[sect.Name + ":" + param.Name] = param.IsEncrypted ? SecureStringToString(param.DecryptValue()) : param.Value;
                }
            }
        }


        /// <summary>
        /// Remove deleted values
        /// </summary>
        /// <param name="settings"></param>
        private void RemoveDeleted(ConfigurationSettings settings)
        {
            // Keys of a ConcurrentDictionary is a snapshot, so removing entries inside this loop
            // is allowed.
            foreach (var key in Data.Keys)
            {
                var keys = key?.Split(new[] { ':' });
                // Only keys that split into exactly two parts are checked, so a key such as
                // "Db:Conn:Extra" is never removed here.
                if (keys?.Length == 2)
                {
                    var section = keys[0];
                    var property = keys[1];
                    if (!settings.Sections.Contains(section) || !settings.Sections[section].Parameters.Contains(property))
                    {
                        Data.TryRemove(key, out var val);
                    }

                }
            }
        }


        /// <summary>
        /// SecurString conversion
        /// </summary>
        /// <param name="secureString"></param>
        /// <returns></returns>
        static string SecureStringToString(SecureString secureString)
        {
            // The decrypted text is copied into unmanaged memory; finally zeroes and frees that
            // copy even if reading it fails.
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
