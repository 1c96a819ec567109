/*
 * Describes one server as a plain mutable record with no logic of its own. It holds identity and
 * key, network endpoint, status flags with the time of the last check, processor and thread
 * figures, operating system details, memory and disk values, and counts of running and queued
 * audits.
 */
using System;

namespace Dalrotix.Configuration
{
    public class Server
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? SecretKey { get; set; }

        public string? Version { get; set; }

        /// <summary>
        /// Host and Port together form the endpoint, and Port reads as 0 until it is assigned.
        /// </summary>
        public string? Host { get; set; }
        public int Port { get; set; }

        public bool Live { get; set; }
        public bool Authorised { get; set; }
        public bool Error { get; set; }
        public bool Available { get; set; }
        /// <summary>
        /// LastChecked holds default(DateTime) until a check sets it, like every other field left
        /// unassigned.
        /// </summary>
        public DateTime LastChecked { get; set; }

        public string? Cpu { get; set; }

        public int ProcessorCount { get; set; }
        public int ThreadsCurrentlyRunning { get; set; }
        public int MaximumAvailableThreads { get; set; }
        public int ReserveredThreads { get; set; }

        public string? OS { get; set; }
        public string? OSVersion { get; set; }

        public double TotalPhysicalMemory { get; set; }
        public double AvailablePhysicalMemory { get; set; }
        public double FreeDiskSpace { get; set; }

        public int RunningAudits { get; set; }
        public int QueuedAudits { get; set; }
    }
}
