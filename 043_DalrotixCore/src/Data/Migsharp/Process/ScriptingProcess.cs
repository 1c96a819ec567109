/*
 * Dispatchers create a command executor per step name, scripters take commands, and ScriptingMode
 * names execute only, script only, or both.
 */
using System.Data;

namespace Dalrotix.Core.Data.Migsharp.Process;

public interface ISqlDispatcher
{
    IDbCommandExecutor CreateExecutor(string stepName);
}

public interface ISqlScripter
{
    void Script(IDbCommand command);
}

public enum ScriptingMode
{
    ExecuteOnly,
    ScriptOnly,
    ScriptAndExecute
}
