/*
 * Builds commands with or without a parameter and looks up the method name for a command id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalrotix.Core.Chrome.Extensions;
using Dalrotix.Core.Chrome.Logging;
using System.Collections.Concurrent;

namespace Dalrotix.Core.Chrome
{
    public interface ICommandFactory
    {
        string GetMethod(long id);

        Command Create<T>();

        Command<T> Create<T>(T parameter);

        void Clear();
    }
}
