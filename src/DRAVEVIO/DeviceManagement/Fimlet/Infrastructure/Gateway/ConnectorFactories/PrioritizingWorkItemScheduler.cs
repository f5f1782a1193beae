using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Runs at most maxPendingWorkItems work items at once (any number when null). Waiting items
    /// start highest priority first, and in arrival order among equal priorities; the priority is
    /// read when an item is picked, so a boost while waiting counts.
    /// </summary>
    internal class PrioritizingWorkItemScheduler : INotifyPropertyChanged
    {
        private readonly IWorkerThread _workerThread;
        private readonly ILogger _logger;
        private readonly int? _maxPendingWorkItems;
        private readonly List<WorkItem> _waitingWorkItems;
        private int _runningWorkItems;

        public PrioritizingWorkItemScheduler(IWorkerThread workerThread, ILogger logger, int? maxPendingWorkItems)
        {
            _workerThread = workerThread;
            _logger = logger;
            _maxPendingWorkItems = maxPendingWorkItems;
            _waitingWorkItems = new List<WorkItem>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The highest priority of the waiting work items; null when none waits.
        /// </summary>
        public TransferPriority? MaximumQueuedPriority { get; private set; }

        /// <summary>
        /// The returned task completes when the work item has run and fails as it fails; it is
        /// cancelled when the token is cancelled while the item still waits.
        /// </summary>
        public Task ScheduleAsync(string invokeId, Func<Task> workItem, DynamicPriority priority, CancellationToken cancellationToken)
        {
            _workerThread.AssertThreadAffinity();

            var queuedWorkItem = new WorkItem(invokeId, workItem, priority);
            _waitingWorkItems.Add(queuedWorkItem);
            _logger.Debug(() => $"WorkItem {invokeId} with priority {priority.Priority} queued, {_runningWorkItems} running");

            // The callback is posted to the worker thread's context, where the queue is kept.
            queuedWorkItem.CancellationRegistration = cancellationToken.Register(() => CancelWaitingWorkItem(queuedWorkItem, cancellationToken), true);

            StartWaitingWorkItems();

            return queuedWorkItem.Completion.Task;
        }

        private void StartWaitingWorkItems()
        {
            while (_waitingWorkItems.Count > 0 && (_maxPendingWorkItems == null || _runningWorkItems < _maxPendingWorkItems))
            {
                var next = _waitingWorkItems[0];
                foreach (var waitingWorkItem in _waitingWorkItems)
                {
                    if (waitingWorkItem.Priority.Priority > next.Priority.Priority)
                    {
                        next = waitingWorkItem;
                    }
                }

                _waitingWorkItems.Remove(next);
                next.CancellationRegistration.Dispose();
                UpdateMaximumQueuedPriority();
                _runningWorkItems++;
                _ = RunAsync(next);
            }

            UpdateMaximumQueuedPriority();
        }

        private async Task RunAsync(WorkItem workItem)
        {
            _logger.Debug(() => $"WorkItem {workItem.InvokeId} with priority {workItem.Priority.Priority} started");
            try
            {
                await workItem.Run();
                workItem.Completion.TrySetResult(true);
            }
            catch (OperationCanceledException exception)
            {
                workItem.Completion.TrySetCanceled(exception.CancellationToken);
            }
            catch (Exception exception)
            {
                workItem.Completion.TrySetException(exception);
            }
            finally
            {
                _runningWorkItems--;
                StartWaitingWorkItems();
            }
        }

        private void CancelWaitingWorkItem(WorkItem workItem, CancellationToken cancellationToken)
        {
            if (_waitingWorkItems.Remove(workItem))
            {
                _logger.Debug(() => $"WorkItem {workItem.InvokeId} cancelled while waiting");
                workItem.Completion.TrySetCanceled(cancellationToken);
                UpdateMaximumQueuedPriority();
            }
        }

        private void UpdateMaximumQueuedPriority()
        {
            TransferPriority? maximumQueuedPriority = _waitingWorkItems.Count == 0 ? (TransferPriority?)null : _waitingWorkItems.Max(workItem => workItem.Priority.Priority);
            if (maximumQueuedPriority != MaximumQueuedPriority)
            {
                MaximumQueuedPriority = maximumQueuedPriority;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaximumQueuedPriority)));
            }
        }

        private class WorkItem
        {
            public WorkItem(string invokeId, Func<Task> run, DynamicPriority priority)
            {
                InvokeId = invokeId;
                Run = run;
                Priority = priority;
                // Awaiting code resumes through the worker thread's context, not inside this
                // scheduler's bookkeeping.
                Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public string InvokeId { get; }

            public Func<Task> Run { get; }

            public DynamicPriority Priority { get; }

            public TaskCompletionSource<bool> Completion { get; }

            public CancellationTokenRegistration CancellationRegistration { get; set; }
        }
    }
}
