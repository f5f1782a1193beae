/*
 * Opens a connection to one device under a channel in three steps: connect to the channel's parent
 * gateway node, get a token from the ConnectionTokenManager if there is one, and initialize
 * through the factory's ConnectionInitializer if there is one. Only then does it become Connected
 * and run the optional executor. DisconnectAsync undoes those steps in reverse order. It uses
 * _initialized, _connectionToken and _parentConnection as its record of what is open, so it can
 * run after a failure at any step. Each Status change raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.NodeAttributes;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// A connection to one device below a channel node, created by <see cref="GenericConnector"/>.
    /// It runs over a connection to the channel's parent gateway node; its executors are queued on
    /// the channel's <see cref="ExecutionContextScheduler"/> and its transfers go through the
    /// factory's <see cref="ITransferRequestForwarder"/>.
    /// </summary>
    internal sealed class GenericConnection : IConnection
    {
        private readonly GenericConnectorFactory _factory;
        private readonly ConnectionContext _connectionContext;
        private readonly ExecutionContextScheduler _executionContextScheduler;
        private readonly ConnectionTokenManager _connectionTokenManager;
        private readonly string _invokeId;
        private readonly TransferPriority _priority;
        private readonly ILogger _logger;

        /// <summary>
        /// Null before connecting and again after DisconnectAsync.
        /// </summary>
        private IConnection _parentConnection;
        /// <summary>
        /// Set only when a token manager exists; if the manager returns null, nothing is released
        /// later and transfers forward a null token.
        /// </summary>
        private XElement _connectionToken;
        /// <summary>
        /// True only after InitializeAsync has completed, so UninitializeAsync runs only for an
        /// initializer that succeeded.
        /// </summary>
        private bool _initialized;

        public GenericConnection(GenericConnectorFactory factory, IChannelNode owner, ConnectionContext connectionContext, ExecutionContextScheduler executionContextScheduler,
            ConnectionTokenManager connectionTokenManager, string invokeId, XElement scannedChildNodeElement, TransferPriority priority)
        {
            _factory = factory;
            _connectionContext = connectionContext;
            _executionContextScheduler = executionContextScheduler;
            _connectionTokenManager = connectionTokenManager;
            _invokeId = invokeId;
            _priority = priority;
            ConnectedChannel = owner;
            ScannedNodeElement = scannedChildNodeElement;
            Status = CommunicationStateValue.Disconnected;
            // This must stay after the _connectionContext assignment, because GatewayNodeContext
            // reads that field.
            _logger = GatewayNodeContext.FimletContext.Logger.CreateSubLogger(nameof(GenericConnection) + "." + invokeId);
        }

        public GatewayNodeContext GatewayNodeContext => _connectionContext.NodeContext;

        /// <summary>
        /// Appends this channel's profile to the parent's stack; for example, parent ["A"] and
        /// channel "B" give ["A","B"]. Reading it while _parentConnection is null throws
        /// NullReferenceException.
        /// </summary>
        public IReadOnlyList<string> CommunicationProfileStack => _parentConnection.CommunicationProfileStack.Concat(new[] { ConnectedChannel.CommunicationProfile }).ToList();

        public IChannelNode ConnectedChannel { get; }

        public XElement ScannedNodeElement { get; }

        public CommunicationStateValue Status { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Connects the parent, requests the connection token and initializes the connection, then
        /// runs the executor when there is one. When a step fails, what was opened is closed again
        /// and the failure is rethrown.
        /// </summary>
        public async Task InitializeAndExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            try
            {
                // The parent is connected first because both the token request and later transfers
                // use the parent connection.
                _parentConnection = await ConnectedChannel.ParentGatewayNode.ConnectAsync(operationContext);

                if (_connectionTokenManager != null)
                {
                    _connectionToken = await _connectionTokenManager.RequestConnectionTokenAsync(operationContext, _parentConnection, ConnectedChannel, ScannedNodeElement, _invokeId, _priority);
                }

                if (_factory.ConnectionInitializer != null)
                {
                    await _factory.ConnectionInitializer.InitializeAsync(_connectionContext);
                    // Set after the await, so if InitializeAsync throws, the catch's disconnect
                    // skips uninitializing.
                    _initialized = true;
                }

                // Set before the executor runs, so the executor already sees the connection as
                // Connected.
                SetStatus(CommunicationStateValue.Connected);

                if (executor != null)
                {
                    // An executor failure also reaches the catch, so the connection ends up
                    // disconnected and the exception is rethrown.
                    await ExecuteAsync(operationContext, executor);
                }
            }
            catch (Exception exception)
            {
                _logger.Error(() => "Connecting to " + ScannedNodeElement.ToString(SaveOptions.DisableFormatting) + " failed", exception);
                // Only what was opened gets closed; for example, a failed token request leaves
                // just the parent to disconnect. If DisconnectAsync throws here, that exception
                // propagates instead of the original.
                await DisconnectAsync(operationContext);
                throw;
            }
        }

        public async Task InitializeExecuteAndDisconnectAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            try
            {
                await InitializeAndExecuteAsync(operationContext, executor);
            }
            finally
            {
                // After a failure this is the second disconnect; the fields are already cleared,
                // so it only sets Disconnected, which raises no event.
                await DisconnectAsync(operationContext);
            }
        }

        /// <summary>
        /// Queues the executor on the channel's scheduler; the task completes when it has run.
        /// </summary>
        public Task ExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            // A fresh ExecutionContext is built when the scheduler runs the lambda, not when the
            // work is queued.
            return _executionContextScheduler.ScheduleAsync(operationContext, () => executor(new ExecutionContext(this, operationContext)));
        }

        /// <summary>
        /// Called by <see cref="ExecutionContext"/>; the forwarder reaches the device through the
        /// parent connection.
        /// </summary>
        public Task<IEnumerable<XElement>> TransferAsync(IFimOperationContext operationContext, IEnumerable<XElement> requests, CancellationToken cancellationToken)
        {
            // Cancellation is checked only here; the token is not passed to the forwarder.
            cancellationToken.ThrowIfCancellationRequested();
            // Uses the parent connection and token current at call time; both are null after
            // DisconnectAsync.
            return _factory.TransferRequestForwarder.ForwardTransferRequestAsync(operationContext, this, _parentConnection, _connectionToken, requests, _logger);
        }

        /// <summary>
        /// Undoes what is open, in reverse order; calling it again does nothing more.
        /// </summary>
        public async Task DisconnectAsync(IFimOperationContext operationContext)
        {
            if (_initialized)
            {
                // Each flag or field is cleared before its await, so a repeated or overlapping
                // DisconnectAsync skips that step. If a step throws, the later steps do not run.
                _initialized = false;
                await _factory.ConnectionInitializer.UninitializeAsync(_connectionContext);
            }

            if (_connectionToken != null)
            {
                var connectionToken = _connectionToken;
                _connectionToken = null;
                await _connectionTokenManager.ReleaseConnectionTokenAsync(operationContext, ConnectedChannel, _parentConnection, ScannedNodeElement, connectionToken);
            }

            if (_parentConnection != null)
            {
                var parentConnection = _parentConnection;
                _parentConnection = null;
                await parentConnection.DisconnectAsync(operationContext);
            }

            // Reached even when nothing was open, so DisconnectAsync always ends Disconnected
            // unless an earlier step threw.
            SetStatus(CommunicationStateValue.Disconnected);
        }

        private void SetStatus(CommunicationStateValue status)
        {
            // Raising the event only on a real change keeps repeated calls with the same status
            // silent.
            if (Status != status)
            {
                Status = status;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }
    }
}
