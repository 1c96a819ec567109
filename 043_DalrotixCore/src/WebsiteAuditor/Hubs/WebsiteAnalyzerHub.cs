/*
 * SignalR hub that relays audit-queue progress to connected clients, grouping connections by the
 * queue id written as a string. A client calls Track to join a queue's group and Untrack to leave
 * it; each notifier method then invokes the same-named client callback on every connection in that
 * group.
 */
using Microsoft.AspNet.SignalR;

namespace Dalrotix.Core.WebsiteAuditor.Hubs
{
    public class WebsiteAnalyzerHub : Hub
    {
        public void Track(long queueId)
        {
            // The group name is queueId.ToString(), so each method must format the id the same way
            // to reach the same connections.
            Groups.Add(Context.ConnectionId, queueId.ToString());
        }

        public void Untrack(long queueId)
        {
            Groups.Remove(Context.ConnectionId, queueId.ToString());
        }

        public void Cancel(long queueId)
        {
        }

        public void Resume(long queueId)
        {
        }

        public void Started(long queueId)
        {
            Clients.Group(queueId.ToString()).started(queueId.ToString());
        }

        public void Log(long queueId, string message)
        {
            Clients.Group(queueId.ToString()).log(message);
        }

        public void Update(long queueId, string preAuditQueue)
        {
            Clients.Group(queueId.ToString()).update(queueId.ToString(), preAuditQueue);
        }

        public void Cancelled(long queueId)
        {
            Clients.Group(queueId.ToString()).cancelled(queueId.ToString());
        }

        public void Stopped(long queueId)
        {
            Clients.Group(queueId.ToString()).stopped(queueId.ToString());
        }

        public void Finished(long queueId)
        {
            Clients.Group(queueId.ToString()).finished(queueId.ToString());
        }

        public void Error(long queueId, System.Exception exception)
        {
            // The exception object itself is handed to the client callback, not just its message.
            Clients.Group(queueId.ToString()).error(exception);
        }
    }
}
