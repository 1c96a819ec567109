/*
 * Reads the Windows MachineGuid registry value as a machine id and throws when the key or the
 * value is absent.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dalrotix.Core.Licensing
{
    internal class WindowsFingerPrint
    {
        public const string RegistryLocation = @"SOFTWARE\Microsoft\Cryptography";
        const string Name = @"MachineGuid";

        ///<summary>
        /// Returns the Machine ID by reading the following registry value = HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography -> MachineGuid
        ///</summary>
        internal static string Id()
        {
            // Asking for the 64-bit registry view makes a 32-bit process read the native hive and
            // not the redirected 32-bit one.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var sub = baseKey.OpenSubKey(RegistryLocation))
                {
                    if (sub == null)
                        throw new KeyNotFoundException($@"Key Not Found: {RegistryLocation}");

                    var value = sub.GetValue(Name);
                    if (value == null)
                        throw new IndexOutOfRangeException($@"Index Not Found: {Name}");

                    return value.ToString();
                }
            }
        }
    }
}
