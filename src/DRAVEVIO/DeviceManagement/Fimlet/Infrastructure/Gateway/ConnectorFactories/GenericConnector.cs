/*
 * Creates a fresh GenericConnection for a channel node on each connect call and then runs a
 * caller-supplied step on it. The three public entry points differ only in the step they pass to
 * InternalConnectAndExecuteAsync: initialize only, initialize and run an executor, or initialize,
 * run and disconnect. Each connection gets a connection token manager chosen by the factory's
 * sharing mode: a new one per connection, one per channel created in the constructor, or one per
 * distinct scanned child node kept in a map. Every failure except cancellation is logged, and any
 * error other than a GatewayFimletException is wrapped as FimletInternalError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Used by <see cref="GenericConnectorFactory"/> to create instances of <see cref="IConnector"/> that are appropriate
    /// for <see cref="IChannelNode"/>.
    /// </summary>
    internal sealed class GenericConnector : IConnector
    {
        /// <summary>
        /// Supplies the sharing mode and token requestor read here, and is handed on to every
        /// GenericConnection.
        /// </summary>
        private readonly GenericConnectorFactory _factory;
        private readonly IChannelNode _owner;
        private readonly GatewayNodeContext _context;
        private readonly ILogger _logger;

        /// <summary>
        /// Allocated only in ShareConnectionTokenPerConnectedDevice mode and null otherwise. Keyed
        /// by the unformatted XML string of the scanned child node. This file only ever adds
        /// entries to it.
        /// </summary>
        private readonly Dictionary<string, SharedConnectionTokenManager> _sharedConnectionMap;
        /// <summary>
        /// Typed as the base class but holds a SharedConnectionTokenManager, set only in
        /// ShareConnectionTokenPerChannel mode, so every connection of this channel shares that one
        /// instance.
        /// </summary>
        private readonly ConnectionTokenManager _perChannelConnectionTokenManager;

        public GenericConnector(GenericConnectorFactory factory, IChannelNode owner, GatewayNodeContext context)
        {
            _factory = factory;
            _owner = owner;
            _context = context;

            // The map has no lock, and every path that reads or writes it runs after this same
            // worker-thread assertion.
            _context.FimletContext.WorkerThread.AssertThreadAffinity();
            _logger = context.FimletContext.Logger.CreateSubLogger(nameof(GenericConnector));

            // In None mode, or for any other enum value, both token fields stay null.
            switch (factory.ConnectionTokenSharingMode)
            {
                case ConnectionTokenSharingMode.None:
                    break;
                case ConnectionTokenSharingMode.ShareConnectionTokenPerChannel:
                    // Unlike the per-device managers, this one is built without a scanned child
                    // node element.
                    _perChannelConnectionTokenManager = new SharedConnectionTokenManager(context, _logger, factory.ConnectionTokenRequestor);
                    break;
                case ConnectionTokenSharingMode.ShareConnectionTokenPerConnectedDevice:
                    _sharedConnectionMap = new Dictionary<string, SharedConnectionTokenManager>();
                    break;
            }
        }

        /// <summary>
        /// Passes a null executor, so the new connection is only initialized and then returned to
        /// the caller.
        /// </summary>
        public Task<IConnection> ConnectAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement, ExecutionContextScheduler executionContextScheduler)
        {
            return InternalConnectAndExecuteAsync<IConnection>(operationContext, scannedChildNodeElement, executionContextScheduler,
                async newConnection =>
                {
                    // When ConnectSync returns no execution can have been scheduled.
                    await newConnection.InitializeAndExecuteAsync(operationContext, null);

                    return newConnection;
                });
        }

        /// <summary>
        /// Runs the executor during initialization and returns the connection, which stays open.
        /// </summary>
        public Task<IConnection> ConnectAndExecuteAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement, ExecutionContextScheduler executionContextScheduler, Func<IExecutionContext, Task> executor)
        {
            return InternalConnectAndExecuteAsync<IConnection>(operationContext, scannedChildNodeElement, executionContextScheduler,
                async newConnection =>
                {
                    await newConnection.InitializeAndExecuteAsync(operationContext, executor);
                    return newConnection;
                });
        }

        /// <summary>
        /// Uses bool as T only because the generic helper needs a result type; the true it returns
        /// is discarded.
        /// </summary>
        public Task ConnectExecuteAndDisconnectAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement, ExecutionContextScheduler executionContextScheduler, Func<IExecutionContext, Task> executor)
        {
            return InternalConnectAndExecuteAsync<bool>(operationContext, scannedChildNodeElement, executionContextScheduler,
                async newConnection =>
                {
                    // Must not force the connected state since then a connection is kept and changes in the
                    // ScannedChildNode will never be propagated to other Connectors that are reusing the same connection.
                    await newConnection.InitializeExecuteAndDisconnectAsync(operationContext, executor);
                    return true;
                });
        }

        /// <summary>
        /// Runs func inside the try block, so exceptions raised while initializing or executing are
        /// logged and wrapped exactly like failures in CreateConnection.
        /// </summary>
        private async Task<T> InternalConnectAndExecuteAsync<T>(IFimOperationContext operationContext, XElement scannedChildNodeElement, ExecutionContextScheduler executionContextScheduler, Func<GenericConnection, Task<T>> func)
        {
            _context.FimletContext.WorkerThread.AssertThreadAffinity();

            // The message is passed as a delegate and names the channel, its parent gateway node
            // and the scanned child node.
            _logger.Debug(() => "GenericConnector.ConnectAsync. Channel: " + _owner.Name + " of " + _owner.ParentGatewayNode.Name + " ScannedChildNode: " + scannedChildNodeElement.ToString(SaveOptions.DisableFormatting));

            try
            {
                // NOTE: If CreateConnection fails, the invokeId will not be known by the Gateway and hence the caller must not update invoke history. The Gateway API-spec also does not define any way to
                //       report a non GatewayFimletException error to the Gateway from a Fimlet so a non GatewayFimletException must by definition be an error within the Fimlet.
                var newConnection = CreateConnection(operationContext, scannedChildNodeElement, executionContextScheduler);

                var result = await func(newConnection);

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as is, without being logged or wrapped.
                throw;
            }
            catch (GatewayFimletException e)
            {
                // This message says "create connection" even when the failure came from func.
                _logger.Error(() => "Failed to create connection. Channel: " + _owner.Name + " of " + _owner.ParentGatewayNode.Name +
                                    " ScannedChildNode: " + scannedChildNodeElement.ToString(SaveOptions.DisableFormatting), e);
                throw;   
            }
            catch (Exception e)
            {
                // For example, a channel "Ch1" of gateway "Gw" produces "Unexpected exception
                // while connecting to Ch1 of Gw ScannedChildNode: <...>".
                var error = "Unexpected exception while connecting to " + _owner.Name +
                            " of " + _owner.ParentGatewayNode.Name +
                            " ScannedChildNode: " + scannedChildNodeElement.ToString(SaveOptions.DisableFormatting);
                _logger.Error(() => error, e);
                // Keeps the original exception as the inner exception and attaches the owning
                // channel node.
                throw new GatewayFimletException(GatewayFimletErrorCode.FimletInternalError, _owner, error, e);
            }
        }

        /// <summary>
        /// Reads the invoke id and priority from the operation context and, together with the
        /// chosen token manager, passes them to a new GenericConnection.
        /// </summary>
        private GenericConnection CreateConnection(IFimOperationContext operationContext, XElement scannedChildNodeElement, ExecutionContextScheduler executionContextScheduler)
        {
            // Determine ConnectionTokenManager for this connection
            var connectionTokenManager = DetermineConnectionTokenManager(scannedChildNodeElement);

            var connectionContext = new ConnectionContext(_context, scannedChildNodeElement);

            string invokeId = operationContext.InvokeId;

            var priority = operationContext.Priority.Priority;

            // Prepare for connection
            var newConnection = new GenericConnection(_factory, _owner, connectionContext, executionContextScheduler, connectionTokenManager, invokeId, scannedChildNodeElement, priority);

            return newConnection;
        }

        private ConnectionTokenManager DetermineConnectionTokenManager(XElement scannedChildNodeElement)
        {
            ConnectionTokenManager connectionTokenManager = null;

            switch (_factory.ConnectionTokenSharingMode)
            {
                case ConnectionTokenSharingMode.None:
                    // Without a requestor the connection receives a null manager. Otherwise each
                    // connection gets its own unshared manager.
                    connectionTokenManager = _factory.ConnectionTokenRequestor == null ? null : new ConnectionTokenManager(_context, _logger, _factory.ConnectionTokenRequestor);
                    break;
                case ConnectionTokenSharingMode.ShareConnectionTokenPerChannel:
                    // The same instance, created in the constructor, is returned for every scanned
                    // child node.
                    connectionTokenManager = _perChannelConnectionTokenManager;
                    break;
                case ConnectionTokenSharingMode.ShareConnectionTokenPerConnectedDevice:
                    // NOTE: This way two ScannedChildNodeElement with the same attribute values in a different order will not end up in the same ConnectionTokenManager.
                    var elementString = scannedChildNodeElement.ToString(SaveOptions.DisableFormatting);

                    // The first call for a given string creates and stores a manager; every later
                    // call with an identical string reuses it.
                    if (_sharedConnectionMap.TryGetValue(elementString, out var sharedTokenManager))
                    {
                        _logger.Debug(() => "Existing SharedConnectionTokenManager is used."
                                            + Environment.NewLine + "- Channel: " + _owner.Name + " of " + _owner.ParentGatewayNode.Name
                                            + Environment.NewLine + "- ScannedChildNode: " + scannedChildNodeElement.ToString(SaveOptions.DisableFormatting));
                    }
                    else
                    {
                        // The element is passed as well, unlike the per-channel manager.
                        sharedTokenManager = new SharedConnectionTokenManager(_context, _logger, _factory.ConnectionTokenRequestor, scannedChildNodeElement);
                        _sharedConnectionMap.Add(elementString, sharedTokenManager);

                        _logger.Debug(() => "Created new SharedConnectionTokenManager."
                                            + Environment.NewLine + "- Channel: " + _owner.Name + " of " + _owner.ParentGatewayNode.Name
                                            + Environment.NewLine + "- ScannedChildNode: " + scannedChildNodeElement.ToString(SaveOptions.DisableFormatting));
                    }

                    connectionTokenManager = sharedTokenManager;
                    break;
            }

            // The result is null in None mode without a requestor, and also for any unrecognized
            // sharing mode.
            return connectionTokenManager;
        }
    }
}
