/*
 * Starts and manages one local Chromium process through its remote debugging protocol, and loads
 * pages in it. The static Create builds the client and stores it as Instance. The constructor runs
 * Init, which finds the executable, picks a debugger port and launches the process through
 * ChromeProcessFactory. GetResponse opens a fresh debugging session for each request, while
 * RestartIfNeeded, Restart and Close keep the process alive or tear it down. Close always ends
 * with Kill, which asks killall to end processes named Chromium.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.Chrome
{
    /// <summary>
    /// Handles instances of Chrome via the debugging protocol.
    /// </summary>
    internal class ChromeClient : IDisposable
    {
        readonly ILogger _logger;
        /// <summary>
        /// Preferred starting port handed to the port lookup; the port actually used is kept in
        /// _remoteDebuggerPort.
        /// </summary>
        readonly int _debuggerPort;//default debugger port
        readonly string _tempDirectoryPath;//temp directory path

        /// <summary>
        /// Set by GetAvailablePort during each Init and passed to the process factory, so a restart
        /// may launch on a different port.
        /// </summary>
        int _remoteDebuggerPort;//debugger port in use
        /// <summary>
        /// Holds the client from the latest Create call; each call replaces it.
        /// </summary>
        static ChromeClient _instance;
        IChromeProcess _chromeProcess;
        ChromeSessionFactory _chromeSessionFactory;
        string _chromePath;
        string _proxyHost;
        int _proxyPort;
        public static ChromeClient Instance => _instance;
        public DateTime? Started { get; set; }
        /// <summary>
        /// True once Init has created a process; Init leaves it false when no executable path was
        /// found.
        /// </summary>
        public bool IsRunning => _chromeProcess != null;

        /// <summary>
        /// Creates the ChromeClient.
        /// </summary>
        private ChromeClient(ILogger logger, int debuggerPort, string tempDirectoryPath, string proxyHost = null, int proxyPort = 0, string chromePath = null)
        {
            _proxyPort = proxyPort;
            _proxyHost = proxyHost;

            _logger = logger;
            this._debuggerPort = debuggerPort;//default port
            _tempDirectoryPath = tempDirectoryPath;
          
            _chromePath = chromePath;
            Init();
        }

        /// <summary>
        /// Gets an available port to run chrome debugger on.
        /// </summary>
        private void GetAvailablePort()
        {
            // The lookup is seeded with the configured port, and its result is the port Chromium
            // is launched on in Init.
            _remoteDebuggerPort = NetworkUtilities.GetAvailablePortNumber(_debuggerPort);         
        }

        public static bool HasChromeInstalled()
        {
            // Only checks the bundled executable; a custom path given to Create is not considered
            // here.
            return ChromePath().IsNotNullOrEmpty();
        }

        public static string ChromePath()
        {
            // The path comes from this assembly's location inside an app bundle. For example,
            // /Apps/X.app/Contents/MonoBundle/Core.dll is cut at MonoBundle to
            // /Apps/X.app/Contents/, any Resources text is removed, and
            // Resources/Chromium.app/Contents/MacOS/Chromium is appended, giving
            // /Apps/X.app/Contents/Resources/Chromium.app/Contents/MacOS/Chromium.
            string directory = typeof(ChromeClient).Assembly.Location;

            // Expects the location to contain a MonoBundle segment; IndexOf returns -1 otherwise
            // and Substring then throws.
            int i = directory.IndexOf("MonoBundle");
            var chromePath = Path.Combine(directory.Substring(0, i).Replace("MonoBundle", 
                string.Empty).Replace("Resources", string.Empty), 
                @"Resources/Chromium.app/Contents/MacOS/Chromium");

            // Returning null rather than an unverified path lets HasChromeInstalled and Init treat
            // a missing binary as not installed.
            if (File.Exists(chromePath))
            {
                return chromePath;
            }

            return null;
        }

        /// <summary>
        /// Initialises the Chrome process.
        /// </summary>
        private void Init()
        {
            try
            {
                if (_chromePath.IsNotNullOrEmpty())//if a path has been specific, it must be correct
                {
                    //check if it's the apps paths, replace it if so
                    if (_chromePath.EndsWith(".app"))
                    {
                        // A path to an .app bundle is turned into the executable inside it, named
                        // after the bundle without its extension: /Applications/Chromium.app
                        // becomes /Applications/Chromium.app/Contents/MacOS/Chromium.
                        var directoryName = Path.GetFileName(_chromePath).Replace(".app", string.Empty);
                        _chromePath = Path.Combine(_chromePath, "Contents", "MacOS", directoryName);
                    }

                    // An unusable custom path is dropped so that the bundled path is tried next.
                    if (!File.Exists(_chromePath))
                    {
                        _chromePath = null;
                    }
                }

                if (_chromePath.IsNullOrEmpty())
                {
                    _chromePath = ChromePath();
                }

                // With no executable found, Init stops before the port lookup and launch, leaving
                // _chromeProcess null and Started unchanged.
                if (_chromePath.IsNullOrEmpty())
                {
                    return;
                }
            }
            catch (Exception exe)
            {
                // Each stage has its own try, so a failure is logged and the next stage still
                // runs.
                _logger.Fatal(exe, "Chrome path not found");                
            }

            //get port
            try
            {
                GetAvailablePort();
            }
            catch (Exception exe)
            {
                _logger.Fatal(exe, "Chrome available port error");            
            }

            try
            {
                // The session factory is created alongside the process; GetResponse needs both.
                var chromeProcessFactory = new ChromeProcessFactory(new StubbornDirectoryCleaner(), _chromePath);            
                _chromeSessionFactory = new ChromeSessionFactory();            
                // The launch uses the port from GetAvailablePort, the temp directory and the
                // optional proxy; Started is stamped only after this call returns.
                _chromeProcess = chromeProcessFactory.Create(_remoteDebuggerPort, true, _tempDirectoryPath, _proxyHost, _proxyPort);
                Started = DateTime.Now;
            }
            catch (Exception exe)
            {
                _logger.Fatal(exe, "Init Chrome Process Factory");            
            }
        }

        public void RestartIfNeeded()
        {
            if (_chromeProcess != null)//process has already been initialised
            {
                try
                {
                    // .Result blocks until the process reports its sessions. A non-null list
                    // counts as alive, while null, an exception or no process at all leads to a
                    // full restart.
                    var activeSessions = _chromeProcess.GetActiveSessions().Result;
                    if (activeSessions != null)//Chrome process is clearly still running, no need to restart
                    {
                        return;
                    }
                }
                catch { }//it's not running, restart
            }

            Restart();
        }

        /// <summary>
        /// Restarts the Chrome process.
        /// </summary>
        public void Restart()
        {
            try
            {
                // Close runs first, so the old process and any other Chromium processes end before
                // Init launches a new one.
                Close();
                Init();
            }
            catch
            {
            }
            finally
            {
                // The one-second pause always runs, also after a failure, so Restart returns only
                // after this delay.
                Thread.Sleep(1000);  
            }
        }

        /// <summary>
        /// Creates the Chrome process.
        /// </summary>
        public static ChromeClient Create(ILogger logger, int debuggerPort, string tempDirectoryPath, string proxyHost = null, int proxyPort = 0, string chromePath = null)
        {
            // Each call builds and starts a new client and makes it the shared Instance.
            _instance = new ChromeClient(logger, debuggerPort, tempDirectoryPath, proxyHost, proxyPort, chromePath);
            return _instance;
        }  
     
        /// <summary>
        /// Gets the build version of Chrome we're working with.
        /// </summary>
        public ChromeBuildVersion GetCorrectVersion()
        {
            ChromeBuildVersion response = new ChromeBuildVersion();

            try
            {

                // No version is compared here: an existing process is reported as installed and
                // correct, and only a missing process produces an error.
                if (_chromeProcess == null)//no Chrome running
                {
                    response.Installed = false;
                    response.HasError = true;
                    response.Error = "Chrome has not started";
                    return response;
                }

                response.Installed = true;
                response.Correct = true;
            }
            catch (Exception exe)
            {
                _logger.Fatal(exe, "Get Correct Version");
                
                response.HasError = true;
                response.Error = exe.Message;
            }

            return response;
        }

        /// <summary>
        /// Gets the response for the specified Uri and configures options.
        /// </summary>
        /// <param name="uri">The Uri to get a response for.</param>
        /// <param name="uriSource">Source of the Uri.</param>
        /// <param name="config">The website auditor configuration.</param>
        /// <param name="externalUrlExclusionHandler">The external url exclusion handler.</param>
        /// <param name="acceptedLanguage">The Accepted-Language to send in the request header.</param>
        /// <param name="enablePerformance">Whether to populate performance information or not.</param>
        /// <returns>The ChromeSessionResponse.</returns>
        public ChromeSessionResponse GetResponse(
            Uri uri, 
            UriSource uriSource,
            IWebsiteAuditorConfiguration config, 
            HashSet<string> cdnHosts,
            ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets,
            ConcurrentDictionary<long, ParsedScript> parsedScripts,
            ExternalUrlExclusionHandler externalUrlExclusionHandler = null,
            string acceptedLanguage = null, 
            bool enablePerformance = false)
        {   
            ChromeSessionResponse response = null;
            ChromeSessionInstance sessionResponse = null;

            try
            {
                // Each request gets its own debugging session, opened synchronously. With no
                // process, the null reference is caught below and null is returned.
                var session = _chromeProcess.StartNewSession().Result;

                using (var chromeSession = _chromeSessionFactory.Create(session.WebSocketDebuggerUrl))
                {
                    // The style sheet and script dictionaries come from the caller, so each
                    // session works on the same collections as other calls.
                    sessionResponse = new ChromeSessionInstance(
                        chromeSession, 
                        cdnHosts,
                        parsedStyleSheets,
                        parsedScripts);
                    response = sessionResponse.MakeRequest(uri, uriSource, config, externalUrlExclusionHandler: externalUrlExclusionHandler, acceptedLanguage: acceptedLanguage, enablePerformance: enablePerformance);
                    // The session is closed only after MakeRequest has returned.
                    _chromeProcess.CloseSession(session);
                }
            }
            catch (Exception exe)
            {
                // The exception is attached only when MakeRequest already returned a response; a
                // failure before that gives the caller null.
                if (response != null)
                {
                    response.Exception = exe;
                }                

                _logger.Debug(exe, "Get Response");
            }
            finally
            {
                // The instance is disposed after the using block has already disposed the
                // underlying chrome session.
                sessionResponse?.Dispose();
            }
            
            return response;
        }

        /// <summary>
        /// Closes the Chrome process.
        /// </summary>
        public void Close()
        {
            try
            { 
                // Disposal errors are swallowed so that Kill still runs.
                _chromeProcess?.Dispose(); 
            }
            catch { }

            Kill();
        }

        public static void Kill()
        {
            try
            { 
                // killall matches processes by name, so every Chromium process the user can signal
                // is ended, not only the one started here.
                var myProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = "/bin/bash",
                        Arguments = "-c \" killall Chromium \"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    }
                };

                myProcess.Start();
                // Spinning until standard output reaches end of stream waits for killall to close
                // its output before returning.
                do
                {
                } while (!myProcess.StandardOutput.EndOfStream);
            }                
            catch { }
        }

        /// <summary>
        /// Closes the Chrome process for disposal.
        /// </summary>
        public void Dispose()
        {
            // Dispose only delegates to Close; it does not clear Instance.
            Close();
        }

        public void ExactChromium()
        {      
        }
    }
}
