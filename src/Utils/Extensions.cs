/*
 * Adds an awaitable cancellation wrapper for tasks that do not take a token themselves.
 */
using System;

namespace BraviLin.Utils
{
    using System.Threading;
    using System.Threading.Tasks;

    public static class Extensions
    {
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            // Cancellation completes tcs, so WhenAny returns it first and the method throws; the
            // wrapped task itself is not stopped here.
            using (cancellationToken.Register(
                s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
                if (task != await Task.WhenAny(task, tcs.Task))
                    throw new OperationCanceledException(cancellationToken);
            return await task;
        }
    }
}
