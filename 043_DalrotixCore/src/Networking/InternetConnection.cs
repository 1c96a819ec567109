/*
 * Reports whether the machine is online by sending one ICMP ping to a fixed host. Only a reply
 * whose status is Success counts as online. Any exception raised while pinging, such as an
 * unresolvable host, yields false instead of propagating.
 */
using System;
using System.Net.NetworkInformation;

namespace Dalrotix.Core.Networking
{
    internal static class InternetConnection
    {
        private const string Host = "api-v3.vendor.example";

        /// <summary>
        /// Milliseconds to wait for the ping reply, that is ten seconds.
        /// </summary>
        private const int Timeout = 10000;

        /// <summary>
        ///     Method to know if there is an active Internet connection
        /// </summary>
        public static bool IsOnline()
        {
            try
            {
                using (var p = new Ping())
                {
                    var buffer = new byte[32];
                    var options = new PingOptions();
                    return p.Send(Host, Timeout, buffer, options)?.Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                // silent
            }

            return false;
        }
    }
}
