/*
 * Declares the messaging contracts for a browser session. Commands carry a numeric Id and a method
 * name, responses and errors carry an Id, and events carry only a method name. IChromeSession ties
 * these together: it sends a command and awaits its typed response, or it registers a handler for
 * one event type. IMethodNameAttribute exposes the method name a type is tagged with.
 */
using Dalrotix.Core.Chrome.Protocol.Chrome.Debugger;
using Dalrotix.Core.Chrome.Protocol.Chrome.Target;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Web;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using WebSocket4Net;
using Task = System.Threading.Tasks.Task;

namespace Dalrotix.Core.Chrome
{
    enum ConnectionType
    {
        Native,
        Cable,
        DSL,
        Slow3G,
        EmergingMarkets3G,
        Standard3G,
        Fast3G,
        Standard4G,
        LTE,
        Edge,
        Standard2G,
        Dial,
        FIOS,
    }

    public delegate void EventHandler(object sender, IEvent response);

    public interface ICommand
    {
        /// <summary>
        /// The same Id property appears on responses and errors, giving each reply a value to be
        /// paired with its command.
        /// </summary>
        long Id { get; }

        string Method { get; }
    }

    public interface IErrorResponse
    {
        Error Error { get; }

        long Id { get; }
    }

    public interface ICommandResponse
    {
        long Id { get; }

        string Method { get; }
    }

    public interface IEvent
    {
        string Method { get; set; }
    }

    public interface IMethodNameAttribute
    {
        string MethodName { get; }
    }

    public interface IChromeSession : IDisposable
    {
        /// <summary>
        /// Send command and asynchronously wait for T response.
        /// </summary>
        Task<CommandResponse<TResponse>> SendAsync<TResponse>(ICommand<TResponse> parameter, CancellationToken cancellationToken);

        /// <summary>
        /// Send command and asynchronously wait for T response.
        /// </summary>
        Task<ICommandResponse> SendAsync<T>(CancellationToken cancellationToken);

        /// <summary>
        /// Subscribe to event of type T.
        /// </summary>
        void Subscribe<T>(Action<T> handler)
            where T : class;
    }
}
