// Plain stand-in for Android's main looper: one thread that runs every posted action in order.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace StandIn
{
    public sealed class Looper : SynchronizationContext, IDisposable
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;
        volatile bool _stopped;

        public Looper()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == _thread;

        /// <summary>
        /// An exception thrown by a posted action, as a device would report a crash.
        /// </summary>
        public event Action<Exception> Crashed;

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

        /// <summary>
        /// Once the looper has stopped, with its process, what is posted is dropped.
        /// </summary>
        public void Post(Action action)
        {
            try
            {
                if (!_stopped)
                    _queue.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Runs the function on the main thread and waits for its result.
        /// </summary>
        public T Run<T>(Func<T> function)
        {
            if (IsMainThread)
                return function();
            if (_stopped)
                throw new ObjectDisposedException("main", "The app's process has ended.");
            T result = default;
            System.Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(() =>
            {
                try { result = function(); }
                catch (System.Exception e) { error = e; }
                finally { done.Set(); }
            });
            if (!done.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("The main thread did not answer.");
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public void Run(Action action) => Run<object>(() => { action(); return null; });

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                if (_stopped)
                    continue;
                try { action(); }
                catch (System.Exception e) { Crashed?.Invoke(e); }
            }
        }

        public void Dispose()
        {
            _stopped = true;
            _queue.CompleteAdding();
        }
    }
}
