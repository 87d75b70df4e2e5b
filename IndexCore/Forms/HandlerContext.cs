namespace SolmeriaForms
{
    /// <summary>
    /// Runs a control's event handlers and tells when they have finished, async void ones
    /// included: an async void method counts itself on the SynchronizationContext current when it
    /// starts (OperationStarted/OperationCompleted), and its continuations are posted to it. Posts
    /// go on to the context that was current before, or to the thread pool.
    /// </summary>
    internal sealed class HandlerContext : SynchronizationContext
    {
        private readonly SynchronizationContext? _previous;
        private readonly TaskCompletionSource _finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The synchronous run of the handlers counts as one operation until it returns.
        private int _operations = 1;
        private Exception? _error;

        private HandlerContext(SynchronizationContext? previous)
        {
            _previous = previous;
        }

        /// <summary>
        /// Runs handlers now; the task ends when they and everything they started have finished,
        /// faulted with the first exception thrown.
        /// </summary>
        public static Task Run(Action handlers)
        {
            HandlerContext context = new HandlerContext(Current);
            context.invoke(_ => handlers(), null);
            return context._finished.Task;
        }

        private void invoke(SendOrPostCallback callback, object? state)
        {
            SynchronizationContext? outer = Current;
            SetSynchronizationContext(this);
            try
            {
                callback(state);
            }
            catch (Exception e)
            {
                // An async void handler's exception is posted here to be thrown.
                Interlocked.CompareExchange(ref _error, e, null);
            }
            finally
            {
                SetSynchronizationContext(outer);
                OperationCompleted();
            }
        }

        public override void OperationStarted()
        {
            Interlocked.Increment(ref _operations);
        }

        public override void OperationCompleted()
        {
            if (Interlocked.Decrement(ref _operations) == 0)
            {
                if (_error != null)
                {
                    _finished.TrySetException(_error);
                }
                else
                {
                    _finished.TrySetResult();
                }
            }
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            OperationStarted();
            if (_previous != null)
            {
                _previous.Post(s => invoke(d, s), state);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(s => invoke(d, s), state);
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}
