/*
 * Hosts the web app on the loopback address through OWIN with the Nowin server, on the port taken
 * from settings. Start makes up to five attempts, one second apart. On success it applies SignalR
 * timeouts and reports the host, port, URL and running state in a NancyServerResult. Failures are
 * logged, not thrown. The host handle is static, so Stop disposes whichever host was stored last.
 */
using System;
using Microsoft.AspNet.SignalR;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Utilities;
using Microsoft.Owin.Hosting;
using Dalrotix.Core.Logging;
using System.Threading;

namespace Dalrotix.Core.Nancy
{
    internal class NancyServer : LoggerBase
    {
        private readonly string _programFolder;

        private const string Host = "http://127.0.0.1";

        /// <summary>
        /// Static, so it is shared across NancyServer instances; Start assigns it and Stop disposes
        /// it.
        /// </summary>
        private static IDisposable _owinHost;

        public NancyServer(string programFolder)
        {
            _programFolder = programFolder ?? throw new ArgumentNullException(nameof(programFolder));
        }

        public NancyServerResult Start(Settings settings)
        {
            var result = new NancyServerResult();

            try
            {
                result.Host = Host;
                int port = settings.ApplicationPort;
                string url = $"{Host}:{port}";

                result.Port = port;
                result.Url = UriUtilities.Create(url);

                try
                {
                    var startOptions = new StartOptions
                    {
                        ServerFactory = "Nowin",
                        Port = result.Port
                    };

                    // Each failed attempt is swallowed and followed by a 1000 ms pause, so five
                    // failures give up after about five seconds.
                    for (int i = 0; i < 5; i++)
                    {
                        Logger.Debug("Starting Server on Port {Port}", result.Port);

                        try
                        {
                            _owinHost = WebApp.Start<StartupNowin>(startOptions);
                        }
                        catch
                        {

                        }

                        if (_owinHost != null)
                        {
                            break;
                        }

                        Thread.Sleep(1000);
                    }
                }
                catch (AccessViolationException ex)
                {
                    // The inner catch swallows WebApp.Start errors, so these handlers see only
                    // exceptions raised elsewhere in the loop; they resolve a logger from IoC
                    // instead of using Logger.
                    IoC.Resolve<ILogger>()?.Fatal(ex, "WebApp Startup AccessViolationException");
                }
                catch (Exception ex)
                {
                    IoC.Resolve<ILogger>()?.Fatal(ex, "WebApp Startup error");
                }

                // IsRunning stays false and the caller gets the partly filled result.
                if (_owinHost == null)
                {
                    Logger.Fatal(new Exception("OwinHost is Null"), "An error occurred whilst starting the Nancy host. Couldn't find an available port");
                    return result;
                }

                Logger.Debug("_owinHost not null");
                InitGlobalHostConfiguration();

                result.IsRunning = true;
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "An error occurred whilst starting the Nancy host.");
            }

            return result;
        }

        private void InitGlobalHostConfiguration()
        {
            // Applied only once a host exists: connections and disconnects time out after 30
            // minutes, with a keep-alive every 10 seconds.
            GlobalHost.Configuration.ConnectionTimeout = TimeSpan.FromMinutes(30);
            GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromMinutes(30);
            GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(10);
        }

        public void Stop()
        {
            // Does nothing if no host was ever started.
            _owinHost?.Dispose();
        }
    }
}
