/*
 * Abstracts a running browser process. Callers can list, start and close its sessions, read its
 * version information, and get the address used for remote debugging.
 */
using Dalrotix.Core.Chrome.Logging;
using Dalrotix.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Dalrotix.Core.Chrome
{
    public interface IChromeProcess : IDisposable
    {
        Task<ChromeSessionInfo[]> GetSessionInfo();

        Task<ChromeSessionInfo> StartNewSession();

        Task<ChromeVersionInfo> GetVersion();

        Task<ICollection<ChromeSessionInfo>> GetActiveSessions();

        void CloseSession(ChromeSessionInfo chromeSessionInfo);

        Uri RemoteDebuggingUri { get;}
    }
}
