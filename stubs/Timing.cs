// Stand-in for the maker's timing utilities (Google.Hpe.Utils.Timing), which are not available here.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils.Timing
{
    /// <summary>A source of delays; tests hand in their own to control time.</summary>
    public interface IAsyncTimer
    {
        Task Delay(TimeSpan delay, CancellationToken cancellationToken);
    }

    public static class TaskTimingExtensions
    {
        /// <summary>
        /// Like Task.WaitAsync(timeout, cancellationToken), with the timeout measured by the given timer,
        /// or in real time when it is null. Fails with TimeoutException when the time runs out first.
        /// </summary>
        public static async Task WaitAsync(this Task task, TimeSpan timeout, CancellationToken cancellationToken,
            IAsyncTimer asyncTimer)
        {
            if (asyncTimer == null)
            {
                await task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
                return;
            }
            using var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var first = await Task.WhenAny(task, asyncTimer.Delay(timeout, delayCancellation.Token)).ConfigureAwait(false);
            delayCancellation.Cancel();
            if (first == task)
            {
                await task.ConfigureAwait(false);
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException($"The task did not complete within {timeout}");
        }
    }
}
