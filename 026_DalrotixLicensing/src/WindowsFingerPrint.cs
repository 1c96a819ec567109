/*
 * Reads the MachineGuid value from HKLM\SOFTWARE\Microsoft\Cryptography as a string, throwing when
 * either the key or the value is absent.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Dalrotix.Licensing;

public class WindowsFingerPrint
{
    public const string RegistryLocation = @"SOFTWARE\Microsoft\Cryptography";
    
    private const string Name = "MachineGuid";

    public static string Id()
    {
        // The 64-bit view makes a 32-bit process read the native key rather than the redirected
        // WOW6432Node copy.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        
        using var subKey = baseKey.OpenSubKey(RegistryLocation);

        if (subKey == null)
        {
            throw new KeyNotFoundException(@$"Key Not Found: {RegistryLocation}");
        }

        var value = subKey.GetValue(Name);

        if (value == null)
        {
            throw new IndexOutOfRangeException(@$"Index Not Found: {Name}");
        }

        // Value was null-checked above, so the ! only silences the nullable warning.
        return value.ToString()!;
    }
}
