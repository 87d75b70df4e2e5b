using System;
using System.Threading;
using System.Windows.Forms;
using ESSInterfaces;
using StreamJsonRpc;

namespace PelneLin
{
    /// <summary>
    /// Provides timer-based notifications similar to WPF's DispatcherTimer.
    /// The requested Tick handler is called, approximately, every interval.
    /// 
    /// It's unclear if ticks are missed if Tick calls update one or more fields and the next Tick happens before the field is recognised as changed.
    /// </summary>
    public class DispatcherTimer : IDisposable
    {
        private Thread? _timerThread;
        private TimeSpan _interval;
        private bool _isEnabled;
        private CancellationTokenSource? _cts;
        private bool _isDisposed;
        private readonly object _lockObject = new object();

        public event EventHandler? Tick;

        /// <summary>
        /// The interval between ticks
        /// </summary>
        public TimeSpan Interval
        {
            get
            {
                lock (_lockObject)
                {
                    return _interval;
                }
            }
            set
            {
                lock (_lockObject)
                {
                    _interval = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the timer is enabled
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                lock (_lockObject)
                {
                    return _isEnabled;
                }
            }
            set
            {
                // Start and Stop take the same lock again; C# monitors are re-entrant, so this
                // does not block.
                lock (_lockObject)
                {
                    if (value)
                    {
                        Start();
                    }
                    else
                    {
                        Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new DispatcherTimer with a default interval of 1 second
        /// </summary>
        public DispatcherTimer()
        {
            _interval = TimeSpan.FromMilliseconds(1000);
        }

        /// <summary>
        /// Starts the timer
        /// </summary>
        public void Start()
        {
            lock (_lockObject)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(DispatcherTimer));
                }

                if (_isEnabled)
                {
                    return;
                }

                _isEnabled = true;
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                _timerThread = new Thread(TimerLoop)
                {
                    IsBackground = true,
                    Name = "DispatcherTimerLoop"
                };
                _timerThread.Start();
            }
        }

        /// <summary>
        /// Stops the timer
        /// </summary>
        public void Stop()
        {
            lock (_lockObject)
            {
                if (!_isEnabled)
                {
                    return;
                }

                _isEnabled = false;
                _cts?.Cancel();
                _timerThread = null;
            }
        }

        /// <summary>
        /// Disposes the timer, stopping if required
        /// </summary>
        public void Dispose()
        {
            lock (_lockObject)
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                _isEnabled = false;
                _cts?.Cancel();
                _cts?.Dispose();
                _timerThread = null;
            }
        }

        /// <summary>
        /// Tick posts to the UI thread to avoid deadlocks caused by executing the handler on the timer thread.
        /// </summary>
        private void TimerLoop()
        {
            CancellationToken token;
            lock (_lockObject)
            {
                // Reads the token once under the lock, so a later Start with a new source does not
                // affect this loop.
                token = _cts!.Token;
            }

            while (!token.IsCancellationRequested)
            {
                TimeSpan interval;
                lock (_lockObject)
                {
                    interval = _interval;
                }

                try
                {
                    // WaitOne returns true when the token is cancelled during the wait.
                    if (token.WaitHandle.WaitOne(interval))
                    {
                        break; // Cancellation requested
                    }

                    // Raise the Tick event on the UI thread
                    if (Tick != null)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        // Posted ticks run on the UI context under the shared semaphore, so they
                        // never overlap RPC calls; the token is checked again because Stop can
                        // happen while waiting.
                        Program.synchronizationContext.Post(async _ =>
                        {
                            try
                            {
                                await Program.semaphore.WaitAsync();
                                try
                                {
                                    if (!token.IsCancellationRequested)
                                    {
                                        Tick(this, EventArgs.Empty);
                                    }
                                }
                                finally
                                {
                                    Program.semaphore.Release();
                                }
                            }
                            catch (Exception)
                            {
                                // Ignore exceptions raised while ticking
                            }
                        }, null);
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }
    }
}
