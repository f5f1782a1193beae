/*
 * Serializes calls to connection.ExecuteAsync so that only one executor runs at a time for each
 * lock object. ExecuteAsync finds or creates a one-slot SemaphoreSlim for lockObj in a shared
 * concurrent dictionary. It waits on that semaphore with the operation's cancellation token, runs
 * the executor through the connection, and then releases the slot.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace AplSwitchesFimlet.Helper
{
    using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
    using System;
    using System.Threading.Tasks;
    using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway;

    internal static class ExecutionContextWrapper
    {

        private static readonly bool _isEnabled = true;
        private static readonly bool _useStaticSemaphore = false;

        private static readonly SemaphoreSlim _staticAccessSem;
        /// <summary>
        /// Holds one semaphore per distinct lockObj, found by the key's equality. Nothing here
        /// removes an entry, so each semaphore lasts for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<object, SemaphoreSlim> _gatewaySemaphoreDictionary;

        static ExecutionContextWrapper()
        {
            if (_useStaticSemaphore)
                _staticAccessSem = new SemaphoreSlim(1, 1);
            else
                _gatewaySemaphoreDictionary = new ConcurrentDictionary<object, SemaphoreSlim>();
        }

        public static async Task ExecuteAsync(
            IFimOperationContext operationContext,
            object lockObj,
            IConnection connection,
            Func<IExecutionContext, Task> executor
        )
        {
            if (!_isEnabled)
            {
                await connection.ExecuteAsync(operationContext, executor);
                return;
            }

            // Two first calls for the same lockObj may each create a semaphore; GetOrAdd hands both
            // the one that was stored first.
            SemaphoreSlim accessSem = null;
            if (_useStaticSemaphore)
            {
                accessSem = _staticAccessSem;
            }
            else if (_gatewaySemaphoreDictionary.TryGetValue(lockObj, out var sem))
            {
                accessSem = sem;
            }

            if (accessSem == null)
            {
                accessSem = new SemaphoreSlim(1, 1);
                accessSem = _gatewaySemaphoreDictionary.GetOrAdd(lockObj, accessSem);
            }

            // A cancelled wait throws here, before the try block, so Release is never called for a
            // slot that was not taken.
            await accessSem.WaitAsync(operationContext.CancellationToken);

            try
            {
                await connection.ExecuteAsync(operationContext, executor);
            }
            finally
            {
                // Releasing in finally frees the slot even when the executor throws. Without it,
                // every later call for the same lockObj would wait forever.
                accessSem.Release();
            }
        }
    }
}
