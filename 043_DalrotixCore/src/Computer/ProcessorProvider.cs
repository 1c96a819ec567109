namespace Dalrotix.Core.Computer;

public static class ProcessorProvider
{
    /// <summary>
    /// The CPU model name: "model name" of /proc/cpuinfo on Linux, PROCESSOR_IDENTIFIER on Windows.
    /// Null where the platform gives no reading.
    /// </summary>
    public static string GetCpuName()
    {
        if (PlatformInfo.IsLinux && File.Exists("/proc/cpuinfo"))
        {
            return File.ReadLines("/proc/cpuinfo")
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2 && parts[0].Trim() == "model name")
                .Select(parts => parts[1].Trim())
                .FirstOrDefault();
        }

        if (PlatformInfo.IsWindows)
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        }

        return null;
    }
}
