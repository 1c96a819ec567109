/*
 * Lifecycle stages of a service worker version, declared in order from New to Redundant, so their
 * integer values follow that order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.ServiceWorker
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ServiceWorkerVersionStatus
    {
        New,

        Installing,

        Installed,

        Activating,

        Activated,

        Redundant
    }
}
