/*
 * Lets a caller stop waiting on a task after a timeout or cancellation while the task itself keeps
 * running. Each overload attaches a fault-only continuation before returning WaitAsync, so a fault
 * in an abandoned task is still read and never reported as unobserved.
 */
namespace Lorrolix.Shell;

/// <summary>Keeps a caller's deadline independent of a vendor task without later reporting it as unobserved.</summary>
internal static class ObservedTasks
{
    internal static Task WaitObservedAsync(this Task task, TimeSpan timeout)
    {
        ObserveLateFault(task);
        return task.WaitAsync(timeout);
    }

    internal static Task WaitObservedAsync(this Task task, CancellationToken cancellation)
    {
        ObserveLateFault(task);
        return task.WaitAsync(cancellation);
    }

    internal static Task WaitObservedAsync(this Task task, TimeSpan timeout,
        CancellationToken cancellation)
    {
        ObserveLateFault(task);
        return task.WaitAsync(timeout, cancellation);
    }

    internal static Task<T> WaitObservedAsync<T>(this Task<T> task, TimeSpan timeout)
    {
        ObserveLateFault(task);
        return task.WaitAsync(timeout);
    }

    internal static Task<T> WaitObservedAsync<T>(this Task<T> task, CancellationToken cancellation)
    {
        ObserveLateFault(task);
        return task.WaitAsync(cancellation);
    }

    internal static Task<T> WaitObservedAsync<T>(this Task<T> task, TimeSpan timeout,
        CancellationToken cancellation)
    {
        ObserveLateFault(task);
        return task.WaitAsync(timeout, cancellation);
    }

    private static void ObserveLateFault(Task task)
    {
        // A finished task needs no continuation, because WaitAsync completes at once with its
        // outcome.
        if (task.IsCompleted)
            return;

        // Reading Exception marks the fault observed. The continuation runs only on faults,
        // ignores the caller's token, and uses the default scheduler rather than the current one.
        _ = task.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
