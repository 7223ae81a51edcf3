/*
 * Lets a producer pause and resume async work. While paused it holds a TaskCompletionSource whose
 * task waiters can await; resuming swaps it out and completes it, releasing them. Token hands out
 * a PauseToken built around this source.
 */
namespace SelmeNex.Domain.Interfaces
{
    using System.Threading;
    using System.Threading.Tasks;

    public class PauseTokenSource
    {
        internal static readonly Task CompletedTask = Task.FromResult(true);

        /// <summary>
        /// Null means running; a non-null source means paused, and its task completes on resume.
        /// </summary>
        private volatile TaskCompletionSource<bool> _paused;

        public void Pause() => IsPaused = true;

        public void Resume() => IsPaused = false;

        public bool IsPaused
        {
            get => _paused != null;
            set
            {
                if (value)
                {
                    // CompareExchange installs a new source only when none exists, so pausing
                    // twice keeps the first one and existing waiters stay attached to it.
                    Interlocked.CompareExchange(ref _paused, new TaskCompletionSource<bool>(), null);
                }
                else
                {
                    // Loops until this call removes the current source or finds none. If another
                    // thread swaps it first, the loop retries, so only the thread that clears a
                    // source completes it and SetResult runs once per pause.
                    while (true)
                    {
                        var tcs = _paused;
                        if (tcs is null)
                            return;

                        if (Interlocked.CompareExchange(ref _paused, null, tcs) != tcs)
                            continue;

                        tcs.SetResult(true);
                        break;
                    }
                }
            }
        }

        public PauseToken Token => new PauseToken(this);

        internal Task WaitWhilePausedAsync()
        {
            var cur = _paused;
            // When not paused, returns an already completed task, so awaiting does not wait.
            return cur != null ? cur.Task : CompletedTask;
        }
    }
}
