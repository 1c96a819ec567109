/*
 * Builds an event object from a message given as raw bytes or text.
 */
using Dalrotix.Core.Chrome.Extensions;
using Dalrotix.Core.Chrome.Logging;
using Newtonsoft.Json.Linq;

namespace Dalrotix.Core.Chrome
{
    public interface IEventFactory
    {
        IEvent Create(byte[] responseBytes);
        IEvent Create(string responseText);
    }
}
