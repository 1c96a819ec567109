/*
 * A library log writer that scans handshake log text and sets one flag when a ClientHello is sent
 * and another when a ServerHello is received. The flags only ever switch on.
 */
using Rebex;
using System;

namespace Dalrotix.Core.Security
{
    public class TlsLogAnalyzer : LogWriterBase
    {
        // Log messages which could indicate we received specific TLS record.
        private const string CLIENT_HELLO_SENT = "ClientHello was sent";
        private const string SERVER_HELLO_RECEIVED = "ServerHello was received";

        public TlsLogAnalyzer() : base()
        {
            this.Level = LogLevel.Info;
        }

        public bool ClientHelloSent { get; private set; }
           
        public bool ServerHelloReceived { get; private set; }

        /// <summary>
        /// Each message sets at most one flag, because a ClientHello match returns before the
        /// ServerHello test.
        /// </summary>
        protected override void WriteMessage(string message)
        {
            if (message.Contains(CLIENT_HELLO_SENT))
            {
                this.ClientHelloSent = true;
                return;
            }

            if (message.Contains(SERVER_HELLO_RECEIVED))
            {
                this.ServerHelloReceived = true;
            }
        }
    }
}
