/*
 * Abstracts power requests: creates one from a reason string, and sets, clears or closes it.
 */
namespace Dalrotix.Desktop.Core.Power;

internal interface IPowerRequestApi
{
    PowerRequest Create(string reason);
    void Set(PowerRequest request, PowerRequestType type);
    void Clear(PowerRequest request, PowerRequestType type);
    void Close(PowerRequest request);
}

internal enum PowerRequestType
{
    SystemRequired = 1,
    ExecutionRequired = 3
}
