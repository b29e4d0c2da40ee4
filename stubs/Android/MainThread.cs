// Stands in for Android's main looper: the app's one UI thread, a queue of work, and the wait until the app is idle.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AndroidDevice
{
    public sealed class MainThread
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int busy;
        long lastWork = Environment.TickCount64;

        public MainThread()
        {
            HttpWatch.Start();
            Context = new UiContext(this);
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
            Current = this;
        }

        public static MainThread Current { get; private set; }

        public SynchronizationContext Context { get; }

        public bool IsCurrent => Thread.CurrentThread == thread;

        // Runs after each piece of work, on this thread (the screen follows the pages here).
        internal Action AfterEach;

        public bool IsStopped => queue.IsAddingCompleted;

        public bool Post(Action action)
        {
            Interlocked.Increment(ref busy);
            try
            {
                queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                Interlocked.Decrement(ref busy);
                return false;
            }
        }

        public void Run(Action action)
        {
            if (IsCurrent)
                action();
            else
                Post(action);
        }

        public T Invoke<T>(Func<T> func, int timeoutMs = Timeout.Infinite)
        {
            if (IsCurrent)
                return func();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!Post(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }))
                throw new InvalidOperationException("The app's process has ended.");
            if (!done.Task.Wait(timeoutMs))
                throw new TimeoutException("The app is not responding (its UI thread is busy).");
            return done.Task.GetAwaiter().GetResult();
        }

        // Idle: nothing queued or running, no HTTP request out, for quietMs; false when maxMs passed first.
        public bool WaitIdle(int quietMs = 300, int maxMs = 30000)
        {
            var deadline = Environment.TickCount64 + maxMs;
            while (true)
            {
                var now = Environment.TickCount64;
                if (Volatile.Read(ref busy) == 0 && HttpWatch.Pending == 0
                    && now - Math.Max(Interlocked.Read(ref lastWork), HttpWatch.LastChange) >= quietMs)
                    return true;
                if (now > deadline || queue.IsAddingCompleted)
                    return false;
                Thread.Sleep(10);
            }
        }

        public void Stop()
        {
            queue.CompleteAdding();
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                    AfterEach?.Invoke();
                }
                catch (Exception e)
                {
                    // Crash only writes the exception to the console, and the loop goes on with
                    // the next queued action. On Android, an exception that escapes the main
                    // thread ends the app's process.
                    Crash(e);
                }
                finally
                {
                    Interlocked.Exchange(ref lastWork, Environment.TickCount64);
                    Interlocked.Decrement(ref busy);
                }
            }
        }

        // An exception nobody caught on the UI thread: Android would show "the app has stopped".
        internal static void Crash(Exception e)
        {
            var inner = e is AggregateException && e.InnerException != null ? e.InnerException : e;
            Console.WriteLine("[crash] " + inner.GetType().Name + ": " + inner.Message);
            Console.Error.WriteLine(e);
        }

        class UiContext : SynchronizationContext
        {
            readonly MainThread owner;

            public UiContext(MainThread owner)
            {
                this.owner = owner;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                owner.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                owner.Invoke(() =>
                {
                    d(state);
                    return true;
                });
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    // Counts the HTTP requests in flight (HttpClient's diagnostic events), so the screen waits for answers.
    static class HttpWatch
    {
        static int started;
        static int pending;
        static long lastChange;

        public static int Pending => Volatile.Read(ref pending);
        public static long LastChange => Interlocked.Read(ref lastChange);

        public static void Start()
        {
            if (Interlocked.Exchange(ref started, 1) == 0)
                DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
                {
                    if (listener.Name == "HttpHandlerDiagnosticListener")
                        listener.Subscribe(new Observer<KeyValuePair<string, object>>(OnEvent), name => name == "System.Net.Http.Request" || name == "System.Net.Http.Response");
                }));
        }

        static void OnEvent(KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.Request")
                Interlocked.Increment(ref pending);
            else if (e.Key == "System.Net.Http.Response")
                Interlocked.Decrement(ref pending);
            Interlocked.Exchange(ref lastChange, Environment.TickCount64);
        }

        class Observer<T> : IObserver<T>
        {
            readonly Action<T> next;

            public Observer(Action<T> next)
            {
                this.next = next;
            }

            public void OnNext(T value)
            {
                next(value);
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }
    }
}
