/*
 * SignalR hub in which each connection joins or leaves a group named by a task id. Any caller can
 * broadcast started, progress and completion events to everyone tracking that id. Group membership
 * is per connection, so a client must call TrackTask again after reconnecting.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Dalrotix.Core.SignalR.Hubs
{
    public class ExporterTaskHub : Hub
    {
        public override Task OnConnectedAsync()
        {
            return base.OnConnectedAsync();
        }

        public async Task TrackTask(string taskId) =>
            await Groups.AddToGroupAsync(Context.ConnectionId, taskId, Context.ConnectionAborted).ConfigureAwait(false);

        public async Task Untrack(string taskId) =>
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, taskId, Context.ConnectionAborted).ConfigureAwait(false);

        /// <summary>
        /// Broadcasts use the calling connection's abort token, so a caller that disconnects
        /// mid-send can cancel the broadcast for the whole group.
        /// </summary>
        public async Task Started(string taskId) => await Clients.Group(taskId)
            .SendAsync("started", taskId, cancellationToken: Context.ConnectionAborted)
            .ConfigureAwait(false);

        public async Task ProgressChanged(string taskId, int progress) => await Clients.Group(taskId)
                        .SendAsync("progressChanged", taskId, progress, cancellationToken: Context.ConnectionAborted)
                        .ConfigureAwait(false);

        public async Task TaskCompleted(string taskId) => await Clients.Group(taskId)
                        .SendAsync("taskCompleted", taskId, cancellationToken: Context.ConnectionAborted)
                        .ConfigureAwait(false);
    }
}
