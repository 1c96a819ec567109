/*
 * An IProcess variant whose work runs as one awaitable ProcessAsync call.
 */
namespace Dalrotix.Core.Processing
{
    public interface IAsyncProcess : IProcess
    {
        Task ProcessAsync();
    }
}
