using System;
using System.Net.Sockets;
using Sentry;
using Sentry.Extensibility;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Monitoring.Sentry
{
    /// <summary>
    /// Drops captured events whose exception is cancellation noise (e.g. an aborted socket
    /// operation) or a refused TLS handshake.
    /// </summary>
    internal sealed class NoiseFilteringEventProcessor : ISentryEventProcessor
    {
        /// <summary>
        /// Caps how far the inner-exception chain is walked, so a very long or self-referencing
        /// chain cannot loop forever.
        /// </summary>
        private const int MaxChainDepth = 16;

        public SentryEvent? Process(SentryEvent @event)
        {
            // Returning null tells the SDK to discard the event; an event with no exception passes
            // through unless RefusedTlsHandshake.IsOnly says otherwise.
            return IsCancellationNoise(@event.Exception) || RefusedTlsHandshake.IsOnly(@event.Exception) ? null : @event;
        }

        // An aggregate counts as noise when any of its inner exceptions is cancellation
        // noise; the chain is not followed past an aggregate.
        private static bool IsCancellationNoise(Exception? exception)
        {
            Exception? current = exception;
            // Walks at most MaxChainDepth links; anything deeper is treated as not noise.
            for (int depth = 0; current is not null && depth < MaxChainDepth; current = current.InnerException, depth++)
            {
                if (IsCancellation(current))
                {
                    return true;
                }

                if (current is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        if (IsCancellationNoise(inner))
                        {
                            return true;
                        }
                    }

                    // Once an aggregate is reached, its inner exceptions decide the result and its
                    // own InnerException is not followed further.
                    return false;
                }
            }

            return false;
        }

        private static bool IsCancellation(Exception exception)
        {
            // Only the OperationAborted socket code counts; other socket errors such as resets
            // still get reported.
            return exception is OperationCanceledException ||
                   (exception is SocketException socket &&
                    socket.SocketErrorCode == SocketError.OperationAborted);
        }
    }
}
