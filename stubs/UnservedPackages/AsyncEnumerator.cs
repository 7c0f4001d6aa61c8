// Stand-in for the AsyncEnumerator package (namespace System.Collections.Async), which is not
// served here: only the members the connector calls.
using System.Threading;
using System.Threading.Tasks;

namespace System.Collections.Async
{
    public interface IAsyncEnumerator<out T> : IDisposable
    {
        T Current { get; }
        Task<bool> MoveNextAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Runs a producer that hands values over one at a time: it starts at the first MoveNextAsync,
    /// and each ReturnAsync completes the pending MoveNextAsync with true and waits for the next
    /// call. The producer's end gives false; its exception surfaces from MoveNextAsync.
    /// </summary>
    public sealed class AsyncEnumerator<T> : IAsyncEnumerator<T>
    {
        private readonly Func<Yield, Task> producer;
        private readonly Yield yield;
        private TaskCompletionSource<bool> moveNext;
        private TaskCompletionSource<bool> resume;
        private bool started;
        private bool finished;

        public AsyncEnumerator(Func<Yield, Task> producer, Action onDispose = null)
        {
            this.producer = producer ?? throw new ArgumentNullException(nameof(producer));
            yield = new Yield(this);
        }

        public T Current { get; private set; }

        public Task<bool> MoveNextAsync(CancellationToken cancellationToken = default)
        {
            if (finished)
            {
                return Task.FromResult(false);
            }

            yield.CancellationToken = cancellationToken;
            moveNext = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var pending = moveNext.Task;
            if (!started)
            {
                started = true;
                _ = RunAsync();
            }
            else
            {
                resume.TrySetResult(true);
            }

            return pending;
        }

        private async Task RunAsync()
        {
            try
            {
                await producer(yield);
                Finish(null);
            }
            catch (BreakException)
            {
                Finish(null);
            }
            catch (Exception ex)
            {
                Finish(resume != null && resume.Task.IsCanceled ? null : ex);
            }
        }

        private void Finish(Exception error)
        {
            finished = true;
            if (error == null)
            {
                moveNext?.TrySetResult(false);
            }
            else
            {
                moveNext?.TrySetException(error);
            }
        }

        private Task Hand(T value)
        {
            Current = value;
            resume = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var next = resume.Task;
            moveNext.TrySetResult(true);
            return next;
        }

        public void Dispose()
        {
            // A producer paused in ReturnAsync is ended by cancelling the wait.
            if (started && !finished)
            {
                finished = true;
                resume?.TrySetCanceled();
            }
        }

        public sealed class Yield
        {
            private readonly AsyncEnumerator<T> owner;

            internal Yield(AsyncEnumerator<T> owner)
            {
                this.owner = owner;
            }

            public CancellationToken CancellationToken { get; internal set; }

            public Task ReturnAsync(T value) => owner.Hand(value);

            /// <summary>
            /// Ends the enumeration: MoveNextAsync answers false.
            /// </summary>
            public void Break() => throw new BreakException();
        }

        private sealed class BreakException : Exception
        {
        }
    }
}
