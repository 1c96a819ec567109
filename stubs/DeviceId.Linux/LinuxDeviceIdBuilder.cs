// Stand-in for the DeviceId.Linux package (not served by the registry; the DeviceId core package is
// referenced): only OnLinux and AddDockerContainerId, which LinuxFingerPrint calls. The container id is
// read from /proc/self/cgroup or /proc/self/mountinfo, as Docker writes it there.
using System.Text.RegularExpressions;

namespace DeviceId
{
    public static class LinuxDeviceIdBuilderExtensions
    {
        /// <summary>Applies the Linux components only when running on Linux.</summary>
        public static DeviceIdBuilder OnLinux(this DeviceIdBuilder builder, Action<LinuxDeviceIdBuilder> linuxBuilderConfiguration)
        {
            ArgumentNullException.ThrowIfNull(builder);
            if (OperatingSystem.IsLinux() && linuxBuilderConfiguration is not null)
            {
                linuxBuilderConfiguration(new LinuxDeviceIdBuilder(builder));
            }

            return builder;
        }
    }

    public sealed class LinuxDeviceIdBuilder
    {
        private readonly DeviceIdBuilder _baseBuilder;

        internal LinuxDeviceIdBuilder(DeviceIdBuilder baseBuilder) => _baseBuilder = baseBuilder;

        public LinuxDeviceIdBuilder AddDockerContainerId()
        {
            _baseBuilder.AddComponent("DockerContainerId", new DockerContainerIdDeviceIdComponent());
            return this;
        }
    }

    /// <summary>The 64-hex-digit id of the Docker container this process runs in; empty outside one.</summary>
    internal sealed partial class DockerContainerIdDeviceIdComponent : IDeviceIdComponent
    {
        [GeneratedRegex(@"docker[-/](?<id>[0-9a-f]{64})|/containers/(?<id>[0-9a-f]{64})/")]
        private static partial Regex ContainerIdPattern();

        public string GetValue()
        {
            foreach (var path in new[] { "/proc/self/cgroup", "/proc/self/mountinfo" })
            {
                try
                {
                    foreach (var line in File.ReadLines(path))
                    {
                        var match = ContainerIdPattern().Match(line);
                        if (match.Success)
                        {
                            return match.Groups["id"].Value;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return string.Empty;
        }
    }
}
