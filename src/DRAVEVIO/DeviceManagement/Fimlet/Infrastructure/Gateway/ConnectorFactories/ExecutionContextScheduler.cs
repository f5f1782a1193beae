using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// This class is used to prioritize Work items once a connection is created.
    ///
    /// When more operations are sent to a SCU that it can handle without queueing the items are queued on the client and prioritized
    /// by a priority specified when sending the operation to the device.
    ///
    /// If an operation with Highest priority is added to the queue when there is idle space on the SCU the operation will be immediatly
    /// forwarded to the device.
    /// </summary>
    internal class ExecutionContextScheduler : INotifyPropertyChanged
    {
        /// <summary>
        /// Operations whose executor is currently running; entries are added when the queue starts
        /// them and removed when they finish.
        /// </summary>
        private readonly List<ForwardedWorkItem> _workItemsForwardedToParent;
        private readonly IWorkerThread _workerThread;
        private readonly ILogger _logger;
        private readonly PrioritizingWorkItemScheduler _workItemScheduler;

        /// <summary>
        /// Subscriptions go straight to the inner scheduler, so change notifications carry that
        /// scheduler as sender.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                _workItemScheduler.PropertyChanged += value;
            }

            remove
            {
                _workItemScheduler.PropertyChanged -= value;
            }
        }

        public ExecutionContextScheduler(GatewayFimletContext gatewayFimletContext, int? maxPendingWorkItems = null)
        {
            _workerThread = gatewayFimletContext.WorkerThread;
            _logger = gatewayFimletContext.Logger;
            _workItemScheduler = new PrioritizingWorkItemScheduler(_workerThread, _logger, maxPendingWorkItems);
            _workItemsForwardedToParent = new List<ForwardedWorkItem>();
        }

        /// <summary>
        /// Pairs a running operation with the priority object taken from its context, so that the
        /// boost reaches the object the queue itself holds.
        /// </summary>
        private class ForwardedWorkItem
        {
            public ForwardedWorkItem(IFimOperationContext operationContext)
            {
                OperationContext = operationContext;
                DynamicPriority = operationContext.Priority;
            }

            public IFimOperationContext OperationContext { get; }
            public DynamicPriority DynamicPriority { get; }
        }

        /// <summary>
        /// Must be called on the worker thread; the returned task completes when the executor has
        /// run.
        /// </summary>
        public async Task ScheduleAsync(IFimOperationContext operationContext, Func<Task> executor)
        {
            _workerThread.AssertThreadAffinity();

            // The same priority instance is passed to the queue below, so a later boost of this
            // operation changes how the queue orders it.
            var dynamicPriority = operationContext.Priority;            
            var invokeId = operationContext.InvokeId;
            var cancellationToken = operationContext.CancellationToken;

            // An operation already cancelled is refused before it can boost running work.
            cancellationToken.ThrowIfCancellationRequested();

            // Check if already forwarded workitem have lower priority and increase the priority of that item so that 
            // it will be prioritized over this new one. This prevent blocking of queue items not fitting the target capacity
            ForwardedWorkItem forwardedItemWithLowerPriority = _workItemsForwardedToParent.FirstOrDefault(queuedWorkItem => queuedWorkItem.DynamicPriority.Priority  < dynamicPriority.Priority);
            if (forwardedItemWithLowerPriority != null)
            {
                _logger.Info(() => $"WorkItem {invokeId} with priority {dynamicPriority.Priority} boosts workitem {forwardedItemWithLowerPriority.OperationContext.InvokeId} with priority {forwardedItemWithLowerPriority.DynamicPriority.Priority} to prevent blocking queue");
                forwardedItemWithLowerPriority.DynamicPriority.Boost(dynamicPriority.Priority);
            }

            await _workItemScheduler.ScheduleAsync(invokeId, async () =>
            {
                // Registered only once the queue starts the executor, so operations that are
                // merely waiting are never boosted.
                var newQueuedWorkItem = new ForwardedWorkItem(operationContext);
                _workItemsForwardedToParent.Add(newQueuedWorkItem);
                try
                {
                    await executor();
                }
                finally
                {
                    // Removed in finally so a failed or cancelled executor is not boosted by later
                    // arrivals.
                    _workItemsForwardedToParent.Remove(newQueuedWorkItem);
                }
            }, dynamicPriority, cancellationToken);
        }

        /// <summary>
        /// If any work item is in the queue this is the maximum priority. If the queue is empty the property is undefined.
        /// </summary>
        public TransferPriority? MaximumQueuedPriority => _workItemScheduler?.MaximumQueuedPriority;
    }
}
