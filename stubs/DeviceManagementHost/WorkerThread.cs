// Stands in for the DRAVEVIO device-management host: the worker thread it calls the fimlet on.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DeviceManagementHost
{
    /// <summary>
    /// One dedicated thread whose SynchronizationContext runs posted work in order, so every
    /// continuation of the fimlet's async code comes back to it.
    /// </summary>
    public sealed class WorkerThread : IWorkerThread, IDisposable
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private readonly Thread _thread;

        public WorkerThread()
        {
            _thread = new Thread(RunQueue) { IsBackground = true, Name = "Fimlet worker thread" };
            _thread.Start();
        }

        public void AssertThreadAffinity()
        {
            if (Thread.CurrentThread != _thread)
            {
                throw new InvalidOperationException("Called off the fimlet worker thread.");
            }
        }

        /// <summary>
        /// Runs the function on the worker thread and waits for its task; its failure is rethrown.
        /// </summary>
        public T Run<T>(Func<Task<T>> function)
        {
            var completion = new TaskCompletionSource<T>();
            _queue.Add((async _ =>
            {
                try
                {
                    completion.SetResult(await function());
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            }, null));
            return completion.Task.GetAwaiter().GetResult();
        }

        public void Run(Func<Task> function)
        {
            Run(async () =>
            {
                await function();
                return true;
            });
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
        }

        private void RunQueue()
        {
            SynchronizationContext.SetSynchronizationContext(new WorkerSynchronizationContext(this));
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        }

        private sealed class WorkerSynchronizationContext : SynchronizationContext
        {
            private readonly WorkerThread _workerThread;

            public WorkerSynchronizationContext(WorkerThread workerThread)
            {
                _workerThread = workerThread;
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                _workerThread._queue.Add((callback, state));
            }

            /// <summary>
            /// Runs the callback on the worker thread and waits for it.
            /// </summary>
            public override void Send(SendOrPostCallback callback, object state)
            {
                if (Thread.CurrentThread == _workerThread._thread)
                {
                    callback(state);
                    return;
                }

                using var done = new ManualResetEventSlim();
                Post(_ =>
                {
                    try
                    {
                        callback(state);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, null);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
