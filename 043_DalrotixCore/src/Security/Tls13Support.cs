using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Authentication;

namespace Dalrotix.Core.Security
{
    /// <summary>
    /// Detects whether the host OS exposes TLS 1.3 to outbound requests,
    /// and provides a helper for recognising a TLS version mismatch failure.
    /// </summary>
    /// <remarks>
    /// On Windows the availability is read from the SChannel registry settings.
    /// On Linux / macOS the probe returns <see cref="Tls13Status.Available"/> unconditionally.
    /// </remarks>
    public static class Tls13Support
    {
        // Client registry path, the authoritative source for outbound TLS connections.
        private const string Tls13ClientRegistryPath = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.3\Client";

        // SChannel error codes
        private const int SecEUnsupportedFunction = -2146893054;
        private const int SecEAlgorithmMismatch = -2146893007;
        private const int SecEIllegalMessage = -2146893018;

        /// <summary>
        /// Returns the host's TLS 1.3 availability for outbound client connections.
        /// </summary>
        public static Tls13Status Check()
        {
            // On other platforms this always reports Available. It reflects only the local setting
            // and says nothing about the server.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Linux / macOS have no SChannel registry settings.
                return Tls13Status.Available;
            }
            return CheckWindows();
        }

        [SupportedOSPlatform("windows")]
        private static Tls13Status CheckWindows()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Tls13ClientRegistryPath))
                {
                    // A missing key returns Available.
                    if (key == null)
                    {
                        // No TLS 1.3 client key means SChannel applies its OS defaults.
                        return Tls13Status.Available;
                    }

                    // Enabled=0 is checked first, so a key that also has DisabledByDefault=1
                    // reports ExplicitlyDisabled. Values stored as anything other than a DWORD are
                    // ignored.
                    if (key.GetValue("Enabled") is int enabled && enabled == 0)
                    {
                        return Tls13Status.ExplicitlyDisabled;
                    }
                    if (key.GetValue("DisabledByDefault") is int disabledByDefault && disabledByDefault == 1)
                    {
                        return Tls13Status.DisabledByDefault;
                    }
                    return Tls13Status.Available;
                }
            }
            catch
            {
                // Any registry access failure gives Unknown instead of throwing.
                return Tls13Status.Unknown;
            }
        }

        /// <summary>
        /// Returns <c>true</c> if <paramref name="exception"/> (or any inner exception) represents a
        /// TLS version mismatch between client and server.
        /// </summary>
        public static bool IsTlsVersionException(Exception exception)
        {
            // The inner-exception chain is walked from the outer exception inward, and the first
            // match returns true.
            for (Exception walk = exception; walk != null; walk = walk.InnerException)
            {
                string message = walk.Message;

                if (walk is Win32Exception win32Ex)
                {
                    if (win32Ex.NativeErrorCode == SecEUnsupportedFunction)
                    {
                        return true;
                    }
                    if (win32Ex.NativeErrorCode == SecEAlgorithmMismatch)
                    {
                        return true;
                    }
                    // For this code, the message text must also match, so the code alone does not
                    // count as a version mismatch.
                    if (win32Ex.NativeErrorCode == SecEIllegalMessage
                        && (message.Contains("ProtocolVersion", StringComparison.OrdinalIgnoreCase)
                            || message.Contains("unexpected or badly formatted", StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }

                if (walk is AuthenticationException
                    && message.Contains("ProtocolVersion", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
