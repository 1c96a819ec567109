using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Serilog;
using Dalrotix.Common;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Utilities
{
    /// <summary>
    /// Network helpers for route tracing, local port selection and the licence-server connectivity
    /// check.
    /// </summary>
    public static class NetworkUtilities
    {

        /// <summary>
        /// Falls back to the root logger if ForContext yields null.
        /// </summary>
        private static Serilog.ILogger Log => LoggerInstance.LokiLogger.ForContext(typeof(NetworkUtilities)) ?? LoggerInstance.LokiLogger;

        /// <summary>
        /// Determines all hops on the way to another host
        /// </summary>
        /// <param name="host">The hostname</param>
        /// <param name="maxHops">The max hop timeout</param>
        /// <param name="timeout">The personlized timeout</param>
        /// <returns>Returns a list of TracerEntry</returns>
        public static IEnumerable<TracertEntry> TracertHostName(string host, int maxHops, int timeout)
        {
            // Only the first resolved address is traced, and null is returned when there is none.
            var entry = Dns.GetHostEntry(host);
            if (entry.AddressList.Length > 0)
            {
                return TracertIPAddress(entry.AddressList[0].ToString(), maxHops, timeout);
            }
            return null;
        }

        /// <summary>
        /// Determines all the hops on the way to another host
        /// </summary>
        /// <param name="ipAddress">The IP address of of the remote host</param>
        /// <param name="maxHops">The max hop timeout</param>
        /// <param name="timeout">The personlized timeout</param>
        /// <returns>Returns a list of TracerEntry</returns>
        public static IEnumerable<TracertEntry> TracertIPAddress(string ipAddress, int maxHops, int timeout)
        {
            // This is an iterator, so these argument checks run on the first MoveNext, not when
            // the method is called.
            if (!IPAddress.TryParse(ipAddress, out var ipRemote))
            {
                // the ip is not valid
                throw new ArgumentException(string.Format("{0} is not a valid IP address.", ipAddress));
            }

            if (maxHops < 1)
            {
                // the hops are not valid
                throw new ArgumentException("Max hops can't be lower than 1.");
            }
            if (timeout < 1)
            {
                // the timeout is not valid
                throw new ArgumentException("Timeout value must be higher than 0.");
            }

            var ping = new Ping();
            // TTL starts at 1 and rises by one per hop, so each reply comes from the router that
            // many hops away.
            var options = new PingOptions(1, true); // only 1 hop / if not reached, don't fragment

            // Must create a timer to assume request timed out if ping does not respond satisfying the timeout requirement.
            // The timer provided in the reply will give an incorrect value in case of timeout.
            var pingReplyTime = new Stopwatch();

            PingReply reply;
            // Stops after a Success reply or once Ttl passes maxHops. For example, maxHops 3
            // yields at most hops 1, 2 and 3.
            do
            {
                // start timer before sending packet
                pingReplyTime.Start();

                // Send a 1-byte packet to the remote host, where our TTL (hops) to reach the target
                // is increased by 1 until we reach the target or bump our head on a wall.
                reply = ping.Send(ipRemote, timeout, new Byte[1], options);

                // stop the timer as soon as we get the reply or error
                pingReplyTime.Stop();

                // Stays empty when the reply carries no address.
                var hostname = string.Empty;
                if (reply.Address != null)
                {
                    try
                    {
                        // Try to get the hostname of the replying device
                        hostname = Dns.GetHostEntry(reply.Address).HostName;
                    }
                    catch (SocketException)
                    {
                        // the user does not have connectivity
                    }
                }

                // Every hop is yielded, including timeouts, which show Address "N/A".
                yield return new TracertEntry
                {
                    HopID = options.Ttl,
                    Address = reply.Address == null ? "N/A" : reply.Address.ToString(),
                    Hostname = hostname,
                    ReplyTime = pingReplyTime.ElapsedMilliseconds,
                    ReplyStatus = reply.Status
                };

                // Reset, not just Stop, so each hop's time starts from zero.
                options.Ttl++;
                pingReplyTime.Reset();
            } while (reply.Status != IPStatus.Success && options.Ttl <= maxHops);
        }

        /// <summary>
        /// One row per hop. HopID is the TTL used for that probe.
        /// </summary>
        public class TracertEntry
        {
            /// <summary>
            /// Gets or Sets the Hop ID / Time To Live (TTL)
            /// </summary>
            public int HopID { get; set; }

            /// <summary>
            /// Gets or Sets the IP address of the replying device
            /// </summary>
            public string Address { get; set; }

            /// <summary>
            /// Get or Sets the hostname of the replying device
            /// </summary>
            public string Hostname { get; set; }

            /// <summary>
            /// The reply time in miliseconds
            /// </summary>
            public long ReplyTime { get; set; }

            /// <summary>
            /// Ping reply status
            /// </summary>
            public IPStatus ReplyStatus { get; set; }
        }

        /// <summary>
        /// If the starting port of the range is occupied, it will increment the starting port number until if finds an available one.
        /// </summary>
        /// <param name="startingPort"></param>
        /// <returns></returns>
        public static int GetAvailablePort( int startingPort )
        {
            // Collects every local port at or above startingPort used by TCP connections or
            // TCP/UDP listeners. Duplicates are harmless.
            var portArray = new List<int>();

            var properties = IPGlobalProperties.GetIPGlobalProperties();

            // Ignore active connections
            var connections = properties.GetActiveTcpConnections();
            portArray.AddRange( from n in connections where n.LocalEndPoint.Port >= startingPort select n.LocalEndPoint.Port );

            // Ignore TCP Listeners
            var endPoints = properties.GetActiveTcpListeners();
            portArray.AddRange( from n in endPoints where n.Port >= startingPort select n.Port );

            // Ignore UDP Listeners
            endPoints = properties.GetActiveUdpListeners();
            portArray.AddRange( from n in endPoints where n.Port >= startingPort select n.Port );

            portArray.Sort();

            // Stops below 65535, so that port is never returned. A result of 0 means every port
            // from startingPort up was taken.
            for ( var i = startingPort; i < UInt16.MaxValue; i++ )
            {
                if ( !portArray.Contains( i ) )
                    return i; // Found our port.
            }

            return 0; // Not Found
        }

        /// <summary>
        /// Probes 10401 to 10449 by connecting on loopback. A refused connection means no listener
        /// is on that port.
        /// </summary>
        internal static int GetAvailablePortNumber( int startPortNumber = 10401 )
        {
            var portNumber = 10450;

            for ( int i = startPortNumber; i < portNumber; i++ )
            {
                try
                {
                    using ( var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) )
                    {
                        socket.Connect( "127.0.0.1", i );
                        socket.Close();
                    }
                }
                catch ( SocketException )
                {
                    // The port is returned without being reserved, so another process may take it
                    // before use.
                    return i;
                }
            }

            // When every probe connected, 10450 is returned without being checked.
            return portNumber;
        }

        /// <summary>
        /// Any exception, including one from reading the settings, results in false.
        /// </summary>
        public static bool HasInternetConnection()
        {
            // Declared outside the try so the id, if it was read, can go into the log.
            int? subscriptionLicenseId = null;

            try
            {
                subscriptionLicenseId = StaticServiceProvider.Common.SettingsHelper.Settings.SubscriptionLicenseId;
                return StaticServiceProvider.Common.LicenseClient.HasInternetConnection();
            }
            catch ( Exception e )
            {
                Log.Debug( e, "Computer does not have a connection to the license server for {SubscriptionLicenseId}",
                    subscriptionLicenseId );

                return false;
            }
        }
    }
}
