/*
 * Reads this machine's total and free physical memory, branching on the platform and returning
 * null where no reading is available. On Linux the two figures are parsed from /proc/meminfo. On
 * Windows they come from a P/Invoke call into kernel32, whose buffer struct is declared alongside
 * it.
 */
using System.Runtime.InteropServices;

namespace Dalrotix.Core.Computer;

/// <summary>
/// Physical memory of this machine, in bytes.
/// </summary>
public readonly record struct MemoryInformation(ulong Total, ulong Free);

public static class MemoryProvider
{
    /// <summary>
    /// Reads total and free physical memory: /proc/meminfo on Linux (free = MemAvailable),
    /// GlobalMemoryStatusEx on Windows. Null where the platform gives no reading.
    /// </summary>
    public static MemoryInformation? GetTotalMemory()
    {
        if (PlatformInfo.IsLinux)
        {
            // /proc/meminfo reports in kB, hence the factor of 1024; for example "MemTotal:
            // 16318908 kB" is split at the first colon, trimmed to "16318908 kB", cut at the space
            // and parsed, giving 16711061504 bytes.
            var values = File.ReadLines("/proc/meminfo")
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0].Trim(), parts => ulong.Parse(parts[1].Trim().Split(' ')[0]) * 1024);

            return values.TryGetValue("MemTotal", out var total) && values.TryGetValue("MemAvailable", out var free)
                ? new MemoryInformation(total, free)
                : null;
        }

        if (PlatformInfo.IsWindows)
        {
            // The API requires the struct's own size in Length before the call, and the fields
            // below must stay in this sequential order so the marshalled layout matches the native
            // buffer.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref status) ? new MemoryInformation(status.TotalPhys, status.AvailPhys) : null;
        }

        return null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
