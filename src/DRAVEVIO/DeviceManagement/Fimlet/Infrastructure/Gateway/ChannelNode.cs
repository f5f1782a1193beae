/*
 * Represents one channel under a gateway node, built from a ChannelNodeType that supplies its
 * naming, scanner, address-setter and connector factories. The constructor derives the names from
 * the scanned XML element and creates a sub-logger. It then uses either the shared per-module
 * execution context scheduler or a scheduler of its own. The three connect methods pass that
 * scheduler to the connector, and RunAndLogAsync wraps each call to log it and convert errors.
 * Scanning goes through the explicit IScanner implementation, which turns scanner failures into
 * Cancelled or Error notifications instead of exceptions. PropertyChanged subscriptions are
 * forwarded to the scheduler.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    [DebuggerDisplay("ChannelNode {ToString()}")]
    sealed class ChannelNode : IChannelNode, IScanner
    {
        readonly ILogger _logger;
        readonly IConnector _connector;
        readonly ChannelNodeType _channelNodeType;
        readonly IScanner _scanner;
        readonly ExecutionContextScheduler _executionContextScheduler;

        XElement _scannedNodeElement;

        public ChannelNode(GatewayFimlet gatewayFimlet, ExecutionContextScheduler perModuleExecutionContextScheduler, ChannelNodeType channelNodeType,
            IGatewayNode parentGatewayNode, XElement scannedNodeElement)
        {
            // FimletContext and _channelNodeType must be set before ScannedNodeElement is
            // assigned, because the setter reads the factories and logs failures through
            // FimletContext.
            FimletContext = gatewayFimlet.FimletContext;

            _channelNodeType = channelNodeType;
            // Assigning here runs the setter, which computes Name and SourceName; the logger name
            // built below depends on that.
            ScannedNodeElement = scannedNodeElement;
            ParentGatewayNode = parentGatewayNode;

            // ParentChannelNodes may be null, and then parentName is empty. For example, a parent
            // channel "Eth" and Name "Port1" give the logger "ChannelNode.Eth.Port1"; with no
            // parent the logger is "ChannelNode..Port1".
            var parentChannelNode = parentGatewayNode.ParentChannelNodes?.Keys.FirstOrDefault();
            var parentName = parentChannelNode?.Name ?? string.Empty;
            _logger = FimletContext.Logger.CreateSubLogger("ChannelNode." + parentName + "." + Name);

            NodeContext = new GatewayNodeContext(FimletContext);

            CommunicationProfile = channelNodeType.CommunicationProfile;
            CommunicationDirection = channelNodeType.CommunicationDirection;

            // The scanner exists only when the type has a scanner factory; the Scanner property
            // exposes this node rather than the raw scanner, so scans pass through the logging and
            // notification handling below.
            if (channelNodeType.ScannerFactory != null)
                _scanner = channelNodeType.ScannerFactory.Create(this, NodeContext);

            if (channelNodeType.AddressSetterFactory != null)
                AddressSetter = channelNodeType.AddressSetterFactory.Create(ParentGatewayNode, NodeContext);

            // The cast yields null for any other connector factory type, so the new scheduler then
            // receives a null pending-context limit.
            var genericFactory = channelNodeType.ConnectorFactory as GenericConnectorFactory;
            // A per-module scheduler is shared by all channels that receive it, so queueing and
            // MaximumQueuedPriority reflect all of them; without one, this channel gets its own
            // scheduler.
            if (perModuleExecutionContextScheduler != null)
            {
                _executionContextScheduler = perModuleExecutionContextScheduler;
            }
            else
            {
                var maxPendingExecutionContextsPerChannel = genericFactory?.MaxPendingExecutionContextsPerChannel;
                _executionContextScheduler = new ExecutionContextScheduler(FimletContext, maxPendingExecutionContextsPerChannel);
            }

            // _connector stays null when the type has no connector factory; ChannelNodeType allows
            // that only when there is also no scanner factory.
            _connector = channelNodeType.ConnectorFactory?.Create(this, NodeContext);
        }

        public override string ToString()
            => ParentGatewayNode + "/" + CommunicationProfile + ":" + Name;

        /// <inheritdoc/>
        public string Name { get; private set; }

        /// <inheritdoc/>
        public string SourceName { get; private set; }

        /// <inheritdoc/>
        public IScanner Scanner => _scanner != null ? this : null;

        /// <inheritdoc/>
        public string CommunicationProfile { get; }

        /// <inheritdoc/>
        public CommunicationDirection? CommunicationDirection { get; }

        /// <inheritdoc/>
        public XElement ScannedNodeElement
        {
            get => _scannedNodeElement;
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                // On the first assignment any element name is accepted; afterwards the replacement
                // must have the same XML name. For example, once set to <Port>, a new <Port> is
                // accepted but <Device> throws.
                if (_scannedNodeElement != null &&_scannedNodeElement.Name != value.Name)
                    throw new ArgumentException($"Argument '{nameof(value)}': element with XML name {_scannedNodeElement.Name} expected.");

                // The element is stored before the names are recomputed, so the name factories and
                // error messages see the new element.
                _scannedNodeElement = value;

                try
                {
                    // With no name factory the name is empty; if the factory throws, the error is
                    // logged and the name becomes "?", so a naming failure never makes the setter
                    // throw.
                    Name = _channelNodeType.ChannelNameFactory?.CreateNodeName(this, value) ?? string.Empty;
                }
                catch (Exception error)
                {
                    FimletContext.Logger.Error(() => this + ": Failed to determine node name from " + value, error);
                    Name = "?";
                }

                try
                {
                    SourceName = _channelNodeType.SourceNameFactory?.CreateNodeName(this, value) ?? string.Empty;
                }
                catch (Exception error)
                {
                    FimletContext.Logger.Error(() => this + ": Failed to determine node name from " + value, error);
                    SourceName = "?";
                }
            }
        }

        /// <inheritdoc/>
        public IGatewayNode ParentGatewayNode { get; }

        /// <inheritdoc/>
        public TransferPriority? MaximumQueuedPriority => _executionContextScheduler?.MaximumQueuedPriority;

        /// <inheritdoc/>
        public Task<IConnection> ConnectAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement)
        {
            return RunAndLogAsync(operationContext, scannedChildNodeElement, () =>
                _connector.ConnectAsync(operationContext, scannedChildNodeElement, _executionContextScheduler));
        }

        /// <inheritdoc/>
        public Task<IConnection> ConnectAndExecuteAsync(IFimOperationContext operationContext, XElement scannedChildNodeElement,
            Func<IExecutionContext, Task> executor)
        {
            if (executor == null)
                throw new ArgumentNullException(nameof(executor));

            return RunAndLogAsync(operationContext, scannedChildNodeElement, () =>
                _connector.ConnectAndExecuteAsync(operationContext, scannedChildNodeElement, _executionContextScheduler, executor));
        }

        /// <inheritdoc/>
        public Task ConnectExecuteAndDisconnectAsync(IFimOperationContext operationContext,
            XElement scannedChildNodeElement, Func<IExecutionContext, Task> executor)
        {
            if (executor == null)
                throw new ArgumentNullException(nameof(executor));

            // The connector call has no result, so the lambda returns true to fit RunAndLogAsync's
            // Task<T>; the bool is dropped because the method returns it as a plain Task.
            return RunAndLogAsync(operationContext, scannedChildNodeElement, async () =>
            {
                await _connector.ConnectExecuteAndDisconnectAsync(operationContext, scannedChildNodeElement,
                    _executionContextScheduler, executor);

                return true;
            });
        }

        /// <summary>
        /// This wraps all three connect variants, so their log lines all read "ConnectAsync".
        /// Cancellations and GatewayFimletException are logged and rethrown unchanged. Any other
        /// exception is wrapped in a GatewayFimletException with InternalGatewayFimletError.
        /// </summary>
        async Task<T> RunAndLogAsync<T>(IFimOperationContext operationContext, XElement scannedChildNodeElement,
            Func<Task<T>> func)
        {
            var invokeId = operationContext.InvokeId;
            var priority = operationContext.Priority.Priority;

            // The log text is passed as a lambda, so the XML is serialized only if the logger
            // evaluates it.
            _logger.Debug(() => ToString() + ": ConnectAsync started" + Environment.NewLine
                                + "- scanned child node: " + scannedChildNodeElement.ToString(SaveOptions.DisableFormatting) + Environment.NewLine
                                + "- invokeId " + invokeId + Environment.NewLine
                                + "- transferPriority " + priority);

            try
            {
                var result = await func();

                _logger.Debug(() => ToString() + ": ConnectAsync completed" + Environment.NewLine
                                    + "- invokeId " + invokeId + Environment.NewLine);

                return result;
            }
            catch (OperationCanceledException error)
            {
                _logger.Debug(() => "Cancelled scan " + error.Message);
                throw;
            }
            catch (GatewayFimletException error)
            {
                _logger.Error(() => ToString() + ": Connecting failed" + Environment.NewLine
                                                + "- scanned child node: " + scannedChildNodeElement.ToString(SaveOptions.DisableFormatting) + Environment.NewLine
                                                + "- invokeId: " + invokeId,
                    error);

                throw;
            }
            catch (Exception error)
            {
                // The message is built eagerly because both the log entry and the wrapping
                // exception use it.
                var message = ToString() + ": Internal error while connecting " + Environment.NewLine
                                  + "- invokeId: " + invokeId + Environment.NewLine
                                  + "- scanned child node: " + scannedChildNodeElement + Environment.NewLine;

                _logger.Error(() => message, error);
                throw new GatewayFimletException(GatewayFimletErrorCode.InternalGatewayFimletError, this, message, error);
            }
        }

        /// <inheritdoc/>
        public Task ScheduleExecutionAsync(IFimOperationContext operationContext, IConnection parentConnection, Func<Task> executor)
        {
            // Callers must be on the fimlet worker thread.
            FimletContext.WorkerThread.AssertThreadAffinity();
            if (parentConnection == null)
            {
                // With a parent connection, the executor runs inside the parent's ExecuteAsync and
                // ignores the parent execution context it is given; without one, it runs directly
                // under this channel's scheduler.
                return _executionContextScheduler.ScheduleAsync(operationContext, () => executor());
            }

            return _executionContextScheduler.ScheduleAsync(operationContext, () =>
                 parentConnection.ExecuteAsync(operationContext, parentExecutionContext => executor()));
        }

        /// <inheritdoc/>
        public IAddressSetter AddressSetter { get; }

        /// <summary>
        /// Scan failures are not rethrown: cancellation reports ScanState.Cancelled and other
        /// errors report ScanState.Error, each with an empty element array. Only an exception
        /// thrown by the notification callback itself propagates.
        /// </summary>
        async Task IScanner.ScanAsync(IFimOperationContext operationContext, ScanNotification scanNotification)
        {
            var invokeId = operationContext.InvokeId;
            var priority = operationContext.Priority.Priority;

            _logger.Debug(() => ToString() + ": ScanAsync started" + Environment.NewLine
                                + "- scanned child node: " + ScannedNodeElement.ToString(SaveOptions.DisableFormatting) + Environment.NewLine
                                + "- invokeId " + invokeId + Environment.NewLine
                                + "- transferPriority " + priority);

            try
            {
                await _scanner.ScanAsync(operationContext, scanNotification);
            }
            catch (OperationCanceledException error)
            {
                _logger.Debug(() => "Cancelled scan " + error.Message);

                await InvokeLoggingUnhandledExceptionsAsync(() => scanNotification(ScanState.Cancelled, new XElement[0]), "Unhandled exception in cancel scan notification.");
            }
            catch (Interfaces.V1.Infrastructure.FimletException error)
            {
                _logger.Error(() => "Failed to scan channel node " + Name, error);

                await InvokeLoggingUnhandledExceptionsAsync(() => scanNotification(ScanState.Error, new XElement[0]), "Unhandled exception in error scan notification");
            }
            catch (Exception error)
            {
                _logger.Error(() => "Unexpected exception while scanning channel node " + Name, error);

                await InvokeLoggingUnhandledExceptionsAsync(() => scanNotification(ScanState.Error, new XElement[0]), "Unhandled exception in error scan notification");
            }

            // This also runs after a handled failure, but not when a notification callback has
            // thrown.
            _logger.Debug(() => ToString() + ": ScanAsync completed" + Environment.NewLine
                                + "- invokeId " + invokeId + Environment.NewLine);
        }

        /// <summary>
        /// Logs the exception with the given message and rethrows it unchanged.
        /// </summary>
        async Task InvokeLoggingUnhandledExceptionsAsync(Func<Task> action, string logMessage)
        {
            try
            {
                await action();
            }
            catch (Exception e)
            {
                _logger.Error(() => logMessage, e);
                throw;
            }
        }

        /// <summary>
        /// Handlers are attached directly to the scheduler, so with a shared per-module scheduler
        /// they also see changes caused by other channels.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add => _executionContextScheduler.PropertyChanged += value;
            remove => _executionContextScheduler.PropertyChanged -= value;
        }

        public GatewayFimletContext FimletContext { get; }

        public GatewayNodeContext NodeContext { get; }
    }
}
