/*
 * Builds a device identifier with the DeviceId library, adding the Docker container id as a
 * component when running on Linux.
 */
using DeviceId;

namespace Dalrotix.Licensing
{
    public static class LinuxFingerPrint
    {
        public static string Id()
        {
            var id = new DeviceIdBuilder()
                .OnLinux(config =>
                {
                    config.AddDockerContainerId();
                })
                .ToString();

            return id;
        }
    }
}
