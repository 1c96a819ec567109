/*
 * Run state of a service worker, declared in cycle order: Stopped, Starting, Running, Stopping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.ServiceWorker
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ServiceWorkerVersionRunningStatus
    {
        Stopped,

        Starting,

        Running,

        Stopping
    }
}
