/*
 * Flat snapshot of a task's id, error, progress and completion flag, copied once at construction
 * for reporting to clients; later task changes are not reflected.
 */
using System;

namespace Dalrotix.Core.SignalR
{
    /// <summary>
    /// Response given to client about tasks
    /// </summary>
    public sealed class ExporterTaskResponse
    {
        public string Id { get; set; }

        public string Error { get; set; }

        public int Progress { get; set; }

        public bool IsComplete { get; set; }

        public ExporterTaskResponse(ExporterTask task)
        {
            Id = task.Id;
            Error = task.Error;
            Progress = task.Progress;
            IsComplete = task.IsComplete;
        }
    }
}
