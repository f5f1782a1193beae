/*
 * Binds one GenericConnection to one operation context, so that request messages sent through it
 * are carried by that connection under that operation. TransferAsync must run on the fimlet
 * context's worker thread. A flag rejects a second transfer while an earlier one is still being
 * awaited, so transfers through one context run strictly one after another.
 */
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    internal class ExecutionContext : IExecutionContext
    {
        private readonly GenericConnection _connection;
        private readonly IFimOperationContext _operationContext;
        private readonly GatewayFimletContext _fimletContext;

        /// <summary>
        /// No lock guards this flag; TransferAsync asserts the worker thread before reading or
        /// writing it.
        /// </summary>
        private bool _isExecuting;

        public ExecutionContext(GenericConnection connection, IFimOperationContext operationContext)
        {
            _connection = connection;
            _operationContext = operationContext;
            // Cached at construction for the thread check in TransferAsync.
            _fimletContext = connection.GatewayNodeContext.FimletContext;

            _isExecuting = false;
        }

        public IFimOperationContext OperationContext => _operationContext;

        public IConnection Connection => _connection;

        /// <summary>
        /// The default implementation of IExecutionContext.TransferAsync.
        /// </summary>
        /// <param name="requests">IEnumerable containing all requests messages that will be sequentially transfered.</param>
        /// <param name="cancellationToken">CancellationToken for canceling the data transfer</param>
        /// <returns>IEnumerable containing all responses for provided requests enumerable.</returns>
        public async Task<IEnumerable<XElement>> TransferAsync(IEnumerable<XElement> requests, CancellationToken cancellationToken)
        {
            _fimletContext.WorkerThread.AssertThreadAffinity();

            if (_isExecuting)
            {
                // For example, calling TransferAsync twice without awaiting the first call makes
                // the second call throw here.
                throw new GatewayFimletException(GatewayFimletErrorCode.Other, _connection.ConnectedChannel, "Cannot transfer messages while a transfer is pending.");
            }
            _isExecuting = true;
            try
            {
                return await _connection.TransferAsync(_operationContext, requests, cancellationToken);
            }
            finally
            {
                // Cleared even when the transfer throws or is cancelled, so the context can
                // transfer again.
                _isExecuting = false;
            }
        }
    }
}
