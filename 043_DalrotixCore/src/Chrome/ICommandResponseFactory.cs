/*
 * Parses a command response from either raw bytes or text.
 */
using Dalrotix.Core.Chrome.Extensions;
using Dalrotix.Core.Chrome.Logging;
using Newtonsoft.Json.Linq;

namespace Dalrotix.Core.Chrome
{
    public interface ICommandResponseFactory
    {
        ICommandResponse Create(byte[] responseBytes);
        ICommandResponse Create(string responseText);
    }
}
