// Part of the stand-in host: the phone's main (UI) thread, with its SynchronizationContext so
// that awaits come back to it. An exception that escapes a posted action is printed, not fatal.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace CarInfo.Host
{
    public sealed class MainLoop : SynchronizationContext, IDisposable
    {
        readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();
        readonly Action<Exception> _onError;
        readonly Thread _thread;
        int _pending;

        public MainLoop(Action<Exception> onError)
        {
            _onError = onError;
            _thread = new Thread(Run) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == _thread;

        public bool IsIdle => Volatile.Read(ref _pending) == 0;

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception ex)
                {
                    _onError(ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                }
            }
        }

        /// <summary>
        /// Posts run in order on the main thread, not on the thread pool as in the base class; a
        /// post made after Dispose is dropped.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref _pending);
            try
            {
                _queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                Interlocked.Decrement(ref _pending);
            }
        }

        /// <summary>
        /// Runs on the main thread and waits for it, where the base class runs the callback on the
        /// caller's thread.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => { d(state); return true; });
        }

        public T Invoke<T>(Func<T> func)
        {
            if (IsMainThread)
            {
                return func();
            }
            T result = default;
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            Post(_ =>
            {
                try
                {
                    result = func();
                }
                catch (Exception ex)
                {
                    error = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    done.Set();
                }
            }, null);
            done.Wait();
            error?.Throw();
            return result;
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Dispose() => _queue.CompleteAdding();
    }
}
