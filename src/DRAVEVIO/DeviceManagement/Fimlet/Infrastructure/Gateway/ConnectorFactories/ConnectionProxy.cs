/*
 * Wraps a single underlying gateway connection behind IConnection, choosing the parent channel and
 * device to connect through and reconnecting when the device or connection is lost during
 * execution. Opening tries parent channels ordered by the shortest multi-parent route, rotating
 * among ties and skipping channels that already failed, until one connects or none remain. A
 * private state field decides what DisconnectAsync and ExecuteAsync do, and a repair runs as a
 * stored task that later calls await to see its outcome. State changes and most helpers assert
 * worker-thread affinity, and property changes of the wrapped connection are re-raised while it is
 * set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway.NodeAttributes;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    internal sealed class ConnectionProxy : IConnection
    {
        private readonly GatewayFimletContext _fimletContext;
        private readonly IWorkerThread _workerThread;
        /// <summary>
        /// Maps each parent channel to the scanned device elements reachable through it. The
        /// constructor names the logger after the first key, so the dictionary needs at least one
        /// entry, because First throws on an empty sequence.
        /// </summary>
        private readonly Dictionary<IChannelNode, IReadOnlyList<XElement>> _parentChannels;
        private readonly IActiveDeviceSelector _activeDeviceSelector;
        /// <summary>
        /// Replaced by a sub-logger on each initialize call, so repeated calls nest one invoke id
        /// inside the previous one.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Persists across selections and across calls, so ties between equally short channels are
        /// rotated rather than always resolved to the same one.
        /// </summary>
        private int _connectionRoundRobinIndex;

        private IConnection _wrappedConnection;
        private WrappedConnectionState _wrappedConnectionState;
        /// <summary>
        /// Kept so that DisconnectAsync and EnsureOpenConnectionAsync can await a repair started
        /// earlier; awaiting it rethrows the repair's failure.
        /// </summary>
        private Task _repairWrappedConnectionTask;
        /// <summary>
        /// Set when a device or connection is lost and passed to the active device selector on
        /// later selections; cleared only after a repair succeeds.
        /// </summary>
        private XElement _failedDevice;
        private const int WaitTimeBetweenReconnects = 1000;

        public ConnectionProxy(GatewayNodeContext nodeContext, Dictionary<IChannelNode, IReadOnlyList<XElement>> parentChannels, IActiveDeviceSelector activeDeviceSelector, ILogger logger)
        {
            _fimletContext = nodeContext.FimletContext;
            _workerThread = _fimletContext.WorkerThread;
            _parentChannels = parentChannels;
            _activeDeviceSelector = activeDeviceSelector;

            _wrappedConnectionState = WrappedConnectionState.Closed;

            var parentChannelNode = parentChannels.Keys.First();
            // Dots in the gateway name become colons, e.g. "a.b" gives "ConnectionProxy.a:b"; a
            // null name gives just "ConnectionProxy.".
            _logger = logger.CreateSubLogger("ConnectionProxy." + parentChannelNode.ParentGatewayNode.Name?.Replace('.', ':'));
            _logger.Debug(() => "ConnectionProxy");
        }

        /// <summary>
        /// Connect can be called in various states.
        ///
        /// Open: ConnectionProxy open, active connection open.
        /// Closed: ConnectionProxy closed, no active connection defined.
        ///
        /// Open connection throws if not successful
        /// </summary>
        public async Task InitializeAsync(IFimOperationContext operationContext)
        {
            _workerThread.AssertThreadAffinity();

            var invokeId = operationContext.InvokeId;
            _logger = _logger.CreateSubLogger(invokeId);

            // Opening is set before the first await so that a concurrent InitiateRepairConnection
            // returns without starting a repair and EnsureOpenConnectionAsync returns without
            // waiting while the open is in progress.
            EnterOpeningState();
            try
            {
                // A null executor makes OpenWrappedConnectionAsync use the plain ConnectAsync
                // path.
                var connection = await OpenWrappedConnectionAsync(operationContext, null);
                EnterOpenState(connection);
            }
            catch (Exception)
            {
                // Falling back to Closed makes later ExecuteAsync calls fail with "Not connected"
                // instead of using a half-opened proxy; the original exception is still rethrown.
                EnterClosedState();
                throw;
            }
        }

        /// <summary>
        /// Connect can be called in various states.
        ///
        /// Open: ConnectionProxy open, active connection open.
        /// Closed: ConnectionProxy closed, no active connection defined.
        ///
        /// Open connection throws if not successful
        /// </summary>
        public async Task InitializeAndExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            _workerThread.AssertThreadAffinity();

            operationContext.CancellationToken.ThrowIfCancellationRequested();
            _logger = _logger.CreateSubLogger(operationContext.InvokeId);

            EnterOpeningState();
            try
            {
                // The executor runs as part of the connect through ConnectAndExecuteAsync; the
                // returned connection stays open afterwards and becomes the wrapped one.
                var connection = await OpenWrappedConnectionAsync(operationContext, executor);
                EnterOpenState(connection);
            }
            catch (Exception)
            {
                EnterClosedState();
                throw;
            }
        }

        /// <summary>
        /// The connection lives only as long as the executor; whatever happens, the outer finally
        /// leaves the proxy Closed with no wrapped connection.
        /// </summary>
        public async Task InitializeExecuteAndDisconnectAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            _workerThread.AssertThreadAffinity();

            operationContext.CancellationToken.ThrowIfCancellationRequested();
            _logger = _logger.CreateSubLogger(operationContext.InvokeId);

            var failedChannels = new List<IChannelNode>();
            GatewayFimletException lastException = null;
            var connectionSucceeded = false;

            EnterOpeningState();
            try
            {
                // Same channel loop as OpenWrappedConnectionAsync, except that a failure is only
                // retried on another channel while connectionSucceeded is still false.
                do
                {
                    var parentChannelNode = SelectParentChannelToConnectTo(failedChannels);
                    if (parentChannelNode == null)
                    {
                        _logger.Error(() => "Connect failed ", lastException);
                        throw lastException ?? new GatewayFimletException(GatewayFimletErrorCode.GatewayFailedToOpenConnection, null, "Failed to (re)connect", null);
                    }

                    try
                    {
                        var scannedNodeElement = await DetermineScannedNodeElementAsync(operationContext, parentChannelNode);

                        await parentChannelNode.ConnectExecuteAndDisconnectAsync(operationContext, scannedNodeElement,
                            async executionContext =>
                            {
                                // Once this callback has started, the exception filter below no
                                // longer matches, so failures from the executor or the disconnect
                                // propagate instead of trying another channel.
                                connectionSucceeded = true;
                                _logger.Debug(() => "Connected to " + scannedNodeElement?.ToString());
                                EnterOpenState(executionContext.Connection);
                                try
                                {
                                    await executor(executionContext);
                                }
                                finally
                                {
                                    // Closing covers the disconnect that follows the executor; the
                                    // outer finally then sets Closed.
                                    EnterClosingState();
                                }
                            });
                    }
                    catch (GatewayFimletException ex) when (!connectionSucceeded)
                    {
                        // The failed channel is excluded from later selections; when every channel
                        // has failed, SelectParentChannelToConnectTo returns null and this last
                        // exception is thrown.
                        lastException = ex;
                        _logger.Error(() => "Failed to connect to " + parentChannelNode.ScannedNodeElement?.ToString(), ex);
                        failedChannels.Add(parentChannelNode);
                    }
                } while (!connectionSucceeded);
            }
            finally
            {
                EnterClosedState();
            }
        }

        /// <summary>
        /// A channel with exactly one element uses it directly; any other count, including zero, is
        /// left to the active device selector, which also receives the device that was last lost.
        /// </summary>
        private async Task<XElement> DetermineScannedNodeElementAsync(IFimOperationContext operationContext, IChannelNode parentChannelNode)
        {
            XElement scannedNodeElement;
            var sDevices = _parentChannels[parentChannelNode];
            if (sDevices.Count == 1)
            {
                scannedNodeElement = sDevices[0];
                _logger.Debug(() => "Connect to " + scannedNodeElement);
            }
            else
            {
                var activeDeviceScannedNodeElement = await _activeDeviceSelector.SelectActiveDeviceAsync(operationContext, parentChannelNode, sDevices, _failedDevice);
                _logger.Debug(() => "Connect to active device " + activeDeviceScannedNodeElement);
                scannedNodeElement = activeDeviceScannedNodeElement;
            }

            return scannedNodeElement;
        }

        /// <summary>
        /// These read the current wrapped connection, which is set only after a successful open or
        /// repair and is cleared when the proxy is Closed or a repair begins reopening.
        /// </summary>
        public IReadOnlyList<string> CommunicationProfileStack => _wrappedConnection.CommunicationProfileStack;

        public IChannelNode ConnectedChannel => _wrappedConnection.ConnectedChannel;

        public XElement ScannedNodeElement => _wrappedConnection.ScannedNodeElement;

        public CommunicationStateValue Status => _wrappedConnection.Status;

        /// <summary>
        /// Raised with the proxy as sender whenever the current wrapped connection raises its own
        /// PropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Disconnecting is always possible
        /// </summary>
        public async Task DisconnectAsync(IFimOperationContext operationContext)
        {
            // Opening and Closing fall to the default branch and wait for nothing; every path ends
            // by clearing the wrapped connection below.
            switch (_wrappedConnectionState)
            {
                case WrappedConnectionState.Open:
                    await CloseWrappedConnectionAsync(operationContext);
                    break;

                // The repaired connection is closed once the repair completes. A failed repair
                // leaves the proxy Closed and is ignored here because disconnecting must not throw
                // for it.
                case WrappedConnectionState.RepairingConnection:
                    try
                    {
                        await _repairWrappedConnectionTask;
                        await CloseWrappedConnectionAsync(operationContext);
                    }
                    catch (GatewayFimletException)
                    {
                        EnterClosedState();
                    }
                    break;

                // Awaiting a failed repair rethrows its error, which is discarded here; the proxy
                // is then Closed without attempting another repair.
                case WrappedConnectionState.RepairFailed:
                    try
                    {
                        await _repairWrappedConnectionTask;
                    }
                    catch (GatewayFimletException)
                    { }
                    EnterClosedState();
                    break;
                case WrappedConnectionState.Closed:
                default:
                    break;
            }

            // Unsubscribes from the old connection's events even when nothing was disconnected, so
            // no further PropertyChanged is forwarded.
            SetWrappedConnection(null);
        }

        /// <summary>
        /// The state is Closing while the disconnect is awaited and Closed afterwards in every
        /// case; only GatewayFimletException is swallowed, and any other error still propagates
        /// after the finally has run.
        /// </summary>
        private async Task CloseWrappedConnectionAsync(IFimOperationContext operationContext)
        {
            try
            {
                EnterClosingState();
                await _wrappedConnection.DisconnectAsync(operationContext);
            }
            catch (GatewayFimletException)
            {
                // don't care if closing fails;
            }
            finally
            {
                EnterClosedState();
            }
        }

        public async Task ExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            try
            {
                // May await a running repair or start a new one, and throws NodeConnectionFailed
                // when the proxy is Closed.
                await EnsureOpenConnectionAsync(operationContext);
                try
                {
                    await _wrappedConnection.ExecuteAsync(operationContext, executor);
                }
                catch (GatewayFimletException ex)
                {
                    // With no wrapped connection left by the time the error arrives there is
                    // nothing to compare or repair, so the error is only logged and rethrown.
                    if (_wrappedConnection == null)
                    {
                        _logger.Error(() => "Failed in " + _wrappedConnectionState.ToString(), ex);
                        throw;
                    }

                    // Only errors attributed to this connection's own channel can trigger a
                    // repair; errors raised by other nodes pass through unchanged.
                    if (ex.Node != _wrappedConnection?.ConnectedChannel)
                    {
                        throw;
                    }

                    // Both lost-connection codes record the failed device and start a background
                    // repair, yet still rethrow, so the current call fails and the next
                    // ExecuteAsync waits for the repair.
                    if (ex.ErrorCode == GatewayFimletErrorCode.BoundDuringExecuteDeviceLost)
                    {
                        _logger.Error(() => "Redundant partner lost " + (_wrappedConnection?.ScannedNodeElement?.ToString(SaveOptions.DisableFormatting) ?? "?"));
                        _failedDevice = _wrappedConnection?.ScannedNodeElement;
                        InitiateRepairConnection(operationContext);
                        throw;
                    }

                    if (ex.ErrorCode == GatewayFimletErrorCode.BoundDuringExecuteConnectionLost)
                    {
                        _logger.Error(() => "Connection lost " + (_wrappedConnection?.ScannedNodeElement?.ToString(SaveOptions.DisableFormatting) ?? "?"));
                        _failedDevice = _wrappedConnection?.ScannedNodeElement;
                        InitiateRepairConnection(operationContext);
                        throw;
                    }

                    throw;
                }
            }
            catch (GatewayFimletException)
            {
                // Gateway and cancellation exceptions pass through as they are; any other
                // exception is logged and wrapped as GatewayUnexpectedError, naming the connected
                // channel if one is still set.
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(() => "Unexpected exception ", ex);
                throw new GatewayFimletException(GatewayFimletErrorCode.GatewayUnexpectedError, _wrappedConnection?.ConnectedChannel, "Unexpected error", ex);
            }
        }

        /// <summary>
        /// Open returns at once. RepairingConnection waits and lets a failed repair's exception
        /// reach the caller. RepairFailed logs the earlier failure and tries one fresh repair.
        /// States without a case, such as Closing, return without waiting.
        /// </summary>
        private async Task EnsureOpenConnectionAsync(IFimOperationContext operationContext)
        {
            _workerThread.AssertThreadAffinity();

            switch (_wrappedConnectionState)
            {
                case WrappedConnectionState.Open:
                    return;

                case WrappedConnectionState.RepairingConnection:
                    await _repairWrappedConnectionTask;
                    break;

                case WrappedConnectionState.RepairFailed:
                    try
                    {
                        await _repairWrappedConnectionTask;
                    }
                    catch (GatewayFimletException ex)
                    {
                        _logger.Error(() => "Repair failed " + ex.ErrorCode.ToString(), ex);
                    }

                    // RepairFailed is one of the states that InitiateRepairConnection accepts, so
                    // this starts a new attempt; if it fails too, the await rethrows to the
                    // caller.
                    InitiateRepairConnection(operationContext);
                    await _repairWrappedConnectionTask;
                    break;

                case WrappedConnectionState.Closed:
                    // connect was not called or failed
                    throw new GatewayFimletException(GatewayFimletErrorCode.NodeConnectionFailed, null, "Not connected");

                case WrappedConnectionState.Opening:
                    break;
            }
        }

        /// <summary>
        /// Only Open and RepairFailed start a repair. A repair already running keeps its existing
        /// task, and Closed, Closing and Opening ignore the request so that closing or opening is
        /// not disturbed.
        /// </summary>
        private void InitiateRepairConnection(IFimOperationContext operationContext)
        {
            _workerThread.AssertThreadAffinity();

            switch (_wrappedConnectionState)
            {
                case WrappedConnectionState.RepairingConnection:
                    break;

                case WrappedConnectionState.Closed:
                case WrappedConnectionState.Closing:
                    return;

                case WrappedConnectionState.Opening:
                    return;

                case WrappedConnectionState.Open:
                case WrappedConnectionState.RepairFailed:
                    EnterRepairingConnectionState();
                    // The state is switched to RepairingConnection before the task is created, so
                    // code that runs before the task's first await already sees the repair in
                    // progress; the task is stored, not awaited.
                    _repairWrappedConnectionTask = RepairWrappedConnectionAsync(operationContext);
                    break;
            }
        }

        /// <summary>
        /// During repair try to connect to another node
        /// </summary>
        private async Task RepairWrappedConnectionAsync(IFimOperationContext operationContext)
        {
            _workerThread.AssertThreadAffinity();

            // The child context gives the repair its own invoke id for logging and the reopen; the
            // old connection is still disconnected with the caller's context.
            var repairOperationContext = operationContext.CreateChildOperationContext("RepairConnection");
            var invokeId = repairOperationContext.InvokeId;
            _logger.Info(() => invokeId + ": Trying to repair connection.");

            // close existing connection first
            try
            {
                // could already have closed itself in _wrappedConnection.Status = ST_CLOSINGDEVICEINUSE
                if (_wrappedConnection != null)
                {
                    await _wrappedConnection.DisconnectAsync(operationContext);
                }
            }
            catch (GatewayFimletException)
            {
                // don't care
            }

            // Clearing before reopening stops events from the old connection being forwarded; the
            // state stays RepairingConnection until the outcome is known.
            SetWrappedConnection(null);

            IConnection connection;
            try
            {
                connection = await OpenWrappedConnectionAsync(repairOperationContext, null);
            }
            catch (Exception)
            {
                _logger.Info(() => invokeId + ": Failed to repair connection.");
                // The exception is stored in the repair task and surfaces wherever that task is
                // next awaited.
                EnterRepairFailedState();
                throw;
            }

            _logger.Info(() => invokeId + ": Connection repaired successfully.");

            EnterOpenState(connection);
            // Cleared only on success, so the active device selector keeps receiving the lost
            // device across repeated repair attempts.
            _failedDevice = null;
        }

        /// <summary>
        /// Open the new connection, try parent channels.
        /// </summary>
        private async Task<IConnection> OpenWrappedConnectionAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            // Each GatewayFimletException marks its channel as failed and the loop selects again;
            // any other exception leaves the loop at once. When selection returns null, the last
            // gateway error is thrown, or a generic one if no attempt was made.
            _workerThread.AssertThreadAffinity();

            operationContext.CancellationToken.ThrowIfCancellationRequested();

            var failedChannels = new List<IChannelNode>();
            GatewayFimletException lastException = null;
            IConnection wrappedConnection = null;

            do
            {
                var parentChannelNode = SelectParentChannelToConnectTo(failedChannels);
                if (parentChannelNode == null)
                {
                    _logger.Error(() => "OpenWrappedConnectionAsync failed ", lastException);
                    throw lastException ?? new GatewayFimletException(GatewayFimletErrorCode.GatewayFailedToOpenConnection, null, "Failed to (re)connect", null);
                }

                try
                {
                    var scannedNodeElement = await DetermineScannedNodeElementAsync(operationContext, parentChannelNode);
                    _logger.Debug(() => "Connect to " + scannedNodeElement);
                    wrappedConnection = executor == null
                        ? await parentChannelNode.ConnectAsync(operationContext, scannedNodeElement)
                        : await parentChannelNode.ConnectAndExecuteAsync(operationContext, scannedNodeElement, executor);

                    _logger.Debug(() => "Connected to " + wrappedConnection?.ScannedNodeElement);
                }
                catch (GatewayFimletException ex)
                {
                    lastException = ex;
                    failedChannels.Add(parentChannelNode);
                }
            } while (wrappedConnection == null);

            return wrappedConnection;
        }

        /// <summary>
        /// Select the channel with the shortest route to connect to.
        /// </summary>
        /// <returns>Null if no channels are available</returns>
        private IChannelNode SelectParentChannelToConnectTo(IReadOnlyList<IChannelNode> failedParentChannels)
        {
            _workerThread.AssertThreadAffinity();

            var shortestParentChannels = new List<IChannelNode>();
            var shortestNumberOfChannels = int.MaxValue;
            foreach (var parentChannel in _parentChannels.Keys)
            {
                if (!failedParentChannels.Contains(parentChannel))
                {
                    var parentChannelCount = CalculateShortestNumberOfParentChannels(parentChannel);
                    var newShortestNumberOfChannels = parentChannelCount + 1;
                    if (shortestNumberOfChannels > newShortestNumberOfChannels)
                    {
                        shortestParentChannels.Clear();
                        shortestParentChannels.Add(parentChannel);
                        shortestNumberOfChannels = newShortestNumberOfChannels;
                    }
                    else if (shortestNumberOfChannels == newShortestNumberOfChannels)
                    {
                        shortestParentChannels.Add(parentChannel);
                    }
                }
            }

            // Empty when every channel has already failed, which callers treat as the signal to
            // stop retrying.
            if (shortestParentChannels.Count == 0)
            {
                return null;
            }

            // The index advances before it is used and is taken modulo the current candidate
            // count, so it stays in range even when the candidate list shrinks between calls.
            _connectionRoundRobinIndex = (_connectionRoundRobinIndex + 1) % shortestParentChannels.Count;
            var selectedParentChannel = shortestParentChannels[_connectionRoundRobinIndex];
            return selectedParentChannel;
        }

        /// <summary>
        /// Returns 0 if specified node does not have multiple parents.
        /// </summary>
        private int CalculateShortestNumberOfParentChannels(IChannelNode channel)
        {
            _workerThread.AssertThreadAffinity();

            var node = channel.ParentGatewayNode;
            if (!(node is INodeWithMultipleParents multipleParentNode) || multipleParentNode.ParentChannelNodes == null || multipleParentNode.ParentChannelNodes.Count == 0)
            {
                // no parent
                return 0;
            }

            // repeated multi parent
            var shortestPath = int.MaxValue;
            foreach (var multiParentChannel in multipleParentNode.ParentChannelNodes.Keys)
            {
                var nestedShortestPath = CalculateShortestNumberOfParentChannels(multiParentChannel);
                var thisShortestPath = nestedShortestPath + 1;
                if (shortestPath > thisShortestPath)
                {
                    shortestPath = thisShortestPath;
                }
            }

            return shortestPath;
        }

        /// <summary>
        /// Always unsubscribes from the previous connection before replacing it; passing null only
        /// detaches, and nothing is disconnected here.
        /// </summary>
        private void SetWrappedConnection(IConnection newActiveConnection)
        {
            _workerThread.AssertThreadAffinity();

            if (_wrappedConnection != null)
            {
                _wrappedConnection.PropertyChanged -= OnActiveConnectionPropertyChanged;
                _wrappedConnection = null;
            }

            if (newActiveConnection != null)
            {
                _wrappedConnection = newActiveConnection;
                newActiveConnection.PropertyChanged += OnActiveConnectionPropertyChanged;
            }
        }

        private void OnActiveConnectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        private void EnterOpeningState()
        {
            _workerThread.AssertThreadAffinity();
            _wrappedConnectionState = WrappedConnectionState.Opening;
        }

        /// <summary>
        /// Sets Open before storing the connection; both steps run synchronously on the worker
        /// thread, so no caller sees one without the other.
        /// </summary>
        private void EnterOpenState(IConnection wrappedConnection)
        {
            _workerThread.AssertThreadAffinity();
            _logger.Debug(() => "EnterOpenState");
            _wrappedConnectionState = WrappedConnectionState.Open;
            SetWrappedConnection(wrappedConnection);
        }

        private void EnterRepairingConnectionState()
        {
            _workerThread.AssertThreadAffinity();
            _logger.Debug(() => "EnterRepairingConnectionState");
            _wrappedConnectionState = WrappedConnectionState.RepairingConnection;
        }

        private void EnterRepairFailedState()
        {
            _workerThread.AssertThreadAffinity();
            _logger.Debug(() => "EnterRepairFailedState");
            _wrappedConnectionState = WrappedConnectionState.RepairFailed;
        }

        private void EnterClosingState()
        {
            _workerThread.AssertThreadAffinity();
            _logger.Debug(() => "EnterClosingState");
            _wrappedConnectionState = WrappedConnectionState.Closing;
        }

        /// <summary>
        /// Drops the wrapped connection without disconnecting it, so callers that hold a live
        /// connection close it first through CloseWrappedConnectionAsync.
        /// </summary>
        private void EnterClosedState()
        {
            _workerThread.AssertThreadAffinity();
            _logger.Debug(() => "EnterClosedState");
            _wrappedConnectionState = WrappedConnectionState.Closed;
            SetWrappedConnection(null);
        }

        /// <summary>
        /// Closing is only passed through while a disconnect is awaited. RepairFailed means the
        /// stored repair task has faulted and the next ExecuteAsync will retry it.
        /// </summary>
        private enum WrappedConnectionState
        {
            Closed,
            Opening,
            Open,
            Closing,
            RepairingConnection,
            RepairFailed
        }
    }
}
