/*
 * Checks that the standalone data-protection provider writes one key file to the given directory
 * and restricts it to the owner on Unix. It also checks that a second provider on the same
 * directory decrypts what the first protected.
 */
using Xunit;
using Microsoft.AspNetCore.DataProtection;
using Dalrotix.WebsiteAuditor.Infrastructure;

namespace Dalrotix.Tests.Host;

public class DataProtectionConfiguratorTests
{
    [Fact]
    public void StandaloneProviderKeepsItsKeyRingOwnerOnlyAndReadsItBack()
    {
        // A fresh random directory under the temp path, deleted through its parent at the end.
        var keyDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "dalrotix-dp-" + Guid.NewGuid().ToString("N"), "DataProtection-Keys"));
        try
        {
            string protectedText;
            var (provider, services) = DataProtectionConfigurator.CreateStandaloneProvider(keyDirectory);
            using (services)
            {
                // Protecting creates the key; the services are disposed before the files are
                // checked.
                protectedText = provider.CreateProtector("test").Protect("secret");
            }

            var keyFile = Assert.Single(keyDirectory.GetFiles("*.xml"));
            if (!OperatingSystem.IsWindows())
            {
                // On Unix the directory is owner read-write-execute and the key file owner
                // read-write only.
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
                    File.GetUnixFileMode(keyDirectory.FullName));
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyFile.FullName));
            }

            // A second provider over the same directory (as ApplicationBuilder makes for the host) shares the key ring.
            var (again, againServices) = DataProtectionConfigurator.CreateStandaloneProvider(keyDirectory);
            using (againServices)
            {
                Assert.Equal("secret", again.CreateProtector("test").Unprotect(protectedText));
            }
        }
        finally
        {
            keyDirectory.Parent!.Delete(true);
        }
    }
}
