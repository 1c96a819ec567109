/*
 * Finds the bundled Electron UI executable and launches it as a hidden child process with a
 * --start argument and redirected standard streams. Run starts the process through RunInternal and
 * waits up to ExecutionTimeout. It turns a non-zero exit that produced stderr lines into an
 * exception, and ends in EnsureProcessStopped, which kills, disposes and clears the tracked
 * process. RunOrphaned starts a copy that the class does not keep, so Abort cannot stop it. The
 * executable's folder comes from the app bundle layout when the assembly sits under MonoBundle,
 * and otherwise from the application base directory plus ui.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Electron
{
    internal class ElectronProcess
    {
        private const string ElectronExecutableDirectory = "ui";

        private const string OsxElectronExecutable = "Dalrotix";
        private const string WindowsElectronExecutable = "Dalrotix.exe";

        private Process _electronProcess;
        /// <summary>
        /// Collects the stderr lines of the current run. It is cleared at each RunInternal and
        /// becomes the exception text when the exit code is non-zero.
        /// </summary>
        private readonly List<string> _errorLines;

        /// <summary>
        /// Invoked right after the process starts, before the priority is set and before the output
        /// handlers are attached.
        /// </summary>
        public Action Started { get; set; }

        public bool IsStarting { get; set; }
        
        public string ToolPath { get; set; }

        public string ElectronExeName { get; set; }

        public string CustomArgs { get; set; }

        public ProcessPriorityClass ProcessPriority { get; set; }

        // If set to null then the wait is infinite
        public TimeSpan? ExecutionTimeout { get; set; }

        public event EventHandler<DataReceivedEventArgs> OutputReceived = delegate { };
        public event EventHandler<DataReceivedEventArgs> ErrorReceived = delegate { };

        public ElectronProcess()
        {
            _errorLines = new List<string>();
            ProcessPriority = ProcessPriorityClass.Normal;
            // Windows gets the .exe name; every other platform gets the bare executable name.
            ElectronExeName = OperatingSystem.IsWindows() ? WindowsElectronExecutable : OsxElectronExecutable;
            ToolPath = GetElectronFolder();
            Console.WriteLine(ToolPath);
        }
        
        
        public static string GetElectronFolder()
        {
            var currentDir = Assembly.GetExecutingAssembly().Location;
            var index = currentDir.IndexOf("MonoBundle");
            // Outside the app bundle Electron sits in the ui folder beside the app.
            if (index < 0)
            {
                return ResolveAppBinPath();
            }

            // Location is the assembly file path. For /Apps/X.app/Contents/MonoBundle/Core.dll,
            // the text before MonoBundle is /Apps/X.app/Contents/, which is joined with
            // Resources/Dalrotix.app/Contents/MacOS/.
            return Path.Combine(currentDir.Substring(0, index).Replace("MonoBundle", string.Empty).Replace("Resources", string.Empty), "Resources/Dalrotix.app/Contents/MacOS/");
      
        }



        public void Run()
        {
            IsStarting = true;

          
            RunInternal();
           
            try
            {
                // On timeout this kills the process and throws; the finally block below still
                // runs.
                WaitProcessForExit();

                // The exit code is checked only when stderr produced lines, so a non-zero exit
                // with silent stderr does not throw.
                if (_electronProcess != null && _errorLines.HasItems())
                {
                    CheckExitCode(_electronProcess.ExitCode, _errorLines);
                }
            }
            finally
            {
                // Runs after success, timeout and error alike, so IsStarting ends false and the
                // tracked process is released.
                EnsureProcessStopped();
            }
           
        }


        public void RunOrphaned()
        {
            var toolPath = Path.Combine(ToolPath, ElectronExeName);

           

            if (!File.Exists(toolPath))
            {
                throw new FileNotFoundException("Cannot find Electron: " + toolPath);
            }

            var args = new StringBuilder();
         
            // Appends to the property itself, so CustomArgs keeps the flag after the call and each
            // further launch adds another --start.
            CustomArgs += " --start";

            if (!string.IsNullOrEmpty(CustomArgs))
            {
                args.AppendFormat("{0}", CustomArgs);
            }

            var argString = args.ToString();

            var processInfo = new ProcessStartInfo(toolPath, argString.Trim())
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(toolPath),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            var p = new Process
            {
                StartInfo = processInfo,
                EnableRaisingEvents = true
            };

            p.Start();

            // Asynchronous reading with no handlers attached just drains the redirected streams.
            // This Process object is not stored anywhere.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        public void Abort()
        {
            EnsureProcessStopped();
        }

        private static string ResolveAppBinPath()
        {
            var appBinPath = AppDomain.CurrentDomain.BaseDirectory;
           

            // Treats the app as ASP.NET-hosted when any loaded assembly defines
            // System.Web.HttpRuntime; only then are that type's static properties read by
            // reflection.
            var servingFromIIS = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetType("System.Web.HttpRuntime", false) != null);

            if (servingFromIIS)
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var httpRuntimeType = a.GetType("System.Web.HttpRuntime", false);
                    if (httpRuntimeType == null)
                    {
                        continue;
                    }

                    var appDomainIdPropertyInfo = httpRuntimeType.GetProperty("AppDomainId", BindingFlags.Static | BindingFlags.Public);
                    if (appDomainIdPropertyInfo == null)
                    {
                        continue;
                    }

                    var appDomainIdPropertyValue = appDomainIdPropertyInfo.GetValue(null, null);
                    if (appDomainIdPropertyValue == null)
                    {
                        continue;
                    }

                    // This must after we call .GetValue() above as BinDirectory isnt defined until the above is set, even though we're after one inside this block.
                    var binDirectoryPropertyInfo = httpRuntimeType.GetProperty("BinDirectory", BindingFlags.Static | BindingFlags.Public);

                    var binDirectoryPropertyValue = binDirectoryPropertyInfo?.GetValue(null, null) as string;

                    if (binDirectoryPropertyValue == null)
                    {
                        // The first HttpRuntime with a non-null AppDomainId ends the search, and a
                        // null BinDirectory leaves the base directory in place.
                        break;
                    }

                    appBinPath = binDirectoryPropertyValue;
                    break;
                }
            }

            return Path.Combine(appBinPath, ElectronExecutableDirectory);
        }

        private void RunInternal()
        {
            _errorLines.Clear();

            try
            {
                var toolPath = Path.Combine(ToolPath, ElectronExeName);

                if (!File.Exists(toolPath))
                {
                    throw new FileNotFoundException("Cannot find Electron: " + toolPath);
                }

              
                
                var args = new StringBuilder();
                CustomArgs += " --start";
                
                if (!string.IsNullOrEmpty(CustomArgs))
                {
                    args.AppendFormat("{0}", CustomArgs);
                }

                var argString = args.ToString();

                var processInfo = new ProcessStartInfo(toolPath, argString.Trim())
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(toolPath),
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                // Stored in the field so that WaitProcessForExit, EnsureProcessStopped and Abort
                // act on this run.
                _electronProcess = new Process
                {
                    StartInfo = processInfo,
                    EnableRaisingEvents = true
                };

                _electronProcess.Start();

                Started?.Invoke();

                // Normal is the constructor default, so the priority is changed only when a caller
                // asked for another class.
                if (ProcessPriority != ProcessPriorityClass.Normal)
                {
                    _electronProcess.PriorityClass = ProcessPriority;
                }

                _electronProcess.ErrorDataReceived += (o, eventArgs) =>
                {
                    // A null line marks the end of the stream and is not recorded.
                    if (eventArgs.Data == null)
                    {
                        return;
                    }

                    _errorLines.Add(eventArgs.Data);
                    ErrorReceived(this, eventArgs);
                };

                // Reading starts after the handler is attached, so each line read has a handler to
                // receive it.
                _electronProcess.BeginErrorReadLine();

                _electronProcess.OutputDataReceived += (o, eventArgs) => OutputReceived(this, eventArgs);

                _electronProcess.BeginOutputReadLine();
            }
            catch (Exception e)
            {
                // Any failure in locating, starting or wiring the process stops whatever was
                // started. The error is then rethrown with the original exception kept as the
                // inner exception.
                EnsureProcessStopped();

                throw new Exception("Cannot execute Electron: " + e.Message, e);
            }
        }

        private void WaitProcessForExit()
        {
            var infiniteWait = !ExecutionTimeout.HasValue;

            if (!infiniteWait)
            {
                // TotalMilliseconds is cast to int, so a 30-second timeout waits 30000 ms.
                _electronProcess.WaitForExit((int)ExecutionTimeout.Value.TotalMilliseconds);
            }
            else
            {
                _electronProcess.WaitForExit();
            }

            // If HasExited is still false, the wait ran out rather than the process finishing.
            if (!infiniteWait && !_electronProcess.HasExited)
            {
                EnsureProcessStopped();

                throw new Exception(string.Format("Electron process exceeded execution timeout ({0}) and was aborted", ExecutionTimeout));
            }
        }

        private void EnsureProcessStopped()
        {
            // Kill can throw if the process exits between the check and the call; that error and
            // any dispose error are ignored.
            try
            {
                if (_electronProcess != null && !_electronProcess.HasExited)
                {
                    _electronProcess?.Kill();
                }
            }
            catch
            {
                //ignore
            }

            try
            {
                _electronProcess?.Dispose();

                // Once the field is cleared, a second call finds null and only resets IsStarting.
                _electronProcess = null;
            }
            catch
            {
                //ignore
            }

            IsStarting = false;
        }

        private void CheckExitCode(int exitCode, List<string> errLines)
        {
            if (exitCode != 0)
            {
                throw new Exception(string.Join("\n", errLines.ToArray()));
            }
        }

        public static bool IsRunning()
        {
            try
            {
                // Looks up processes by the name Dalrotix Helper, not by ElectronExeName, and
                // treats any lookup error as not running.
                var result = Process.GetProcessesByName("Dalrotix Helper");
                return result.Length != 0;
            }
            catch
            {
            }
            return false;
        }

        public bool IsProcessRunning()
        {
            return IsRunning();
        }
    }
}
