namespace Dalrotix.Common.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Waits for the task until the token is cancelled. A task given up on this way keeps
    /// running; its later fault is observed, so it never surfaces as an unobserved exception.
    /// </summary>
    public static async Task WaitAsyncObservingAbandoned(this Task task, CancellationToken cancellationToken)
    {
        try
        {
            await task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!task.IsCompleted)
        {
            ObserveFault(task);
            throw;
        }
    }

    public static async Task<T> WaitAsyncObservingAbandoned<T>(this Task<T> task, CancellationToken cancellationToken)
    {
        try
        {
            return await task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!task.IsCompleted)
        {
            ObserveFault(task);
            throw;
        }
    }

    private static void ObserveFault(Task task)
    {
        task.ContinueWith(static abandoned => _ = abandoned.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
