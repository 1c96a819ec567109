/*
 * Holds a Nancy server's host, port, URL and whether it is running.
 */
using System;

namespace Dalrotix.Core.Nancy
{
    class NancyServerResult
    {
        public int Port { get; set; }

        public string Host { get; set; }

        public Uri Url { get; set; }

        public bool IsRunning { get; set; }
        
    }
}
