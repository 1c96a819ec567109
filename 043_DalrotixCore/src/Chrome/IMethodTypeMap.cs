/*
 * Resolves a method name to its command, response or event type.
 */
using System;

namespace Dalrotix.Core.Chrome
{
    public interface IMethodTypeMap
    {
        Type GetCommand(string method);
        Type GetCommandResponse(string method);
        Type GetEvent(string method);
    }
}
