/*
 * Models a device reached through one or more parent channel nodes, and stores for each parent the
 * scanned XML elements that describe the device there. Its GatewayNodeType decides how child
 * channel nodes are built from scanned elements, how Name and SourceName are derived, and whether
 * a scanner and a per-module transfer scheduler exist. Connections are opened through a
 * ConnectionProxy, which receives the parent map and the active device selector. The constructor
 * registers the first parent. The connect methods must run on the fimlet worker thread and need at
 * least one parent to be present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    internal sealed class GatewayNode: IGatewayNode, IScanner
    {
        private readonly GatewayFimlet                                                                        _gatewayFimlet;
        private readonly GatewayNodeType                                                                      _gatewayNodeType;
        /// <summary>
        /// Maps each parent channel to its own list of scanned elements for this device.
        /// </summary>
        private readonly Dictionary<IChannelNode, IReadOnlyList<XElement>>                                    _parentChannels;
        private readonly IScanner                                                                             _scanner;
        /// <summary>
        /// Every child channel node this node creates gets this scheduler, so the per-module
        /// pending limit covers all of its channels together. It is null when the type sets no
        /// limit.
        /// </summary>
        private readonly ExecutionContextScheduler                                                            _transferPerModuleExecutionContextScheduler;
        /// <summary>
        /// Null means no redundancy, and AddOrUpdateParentChannel then rejects more than one
        /// scanned element per parent.
        /// </summary>
        private          IActiveDeviceSelector                                                                _activeDeviceSelector;
        private readonly             ILogger                                                                  _logger;

        public GatewayNode(
            GatewayFimlet      gatewayFimlet,
            IChannelNode       parentChannelNode,
            IReadOnlyList<XElement> scannedNodeElements,
            IActiveDeviceSelector activeDeviceSelector,
            GatewayNodeContext nodeContext,
            GatewayNodeType    gatewayNodeType)
        {
            _gatewayFimlet = gatewayFimlet;
            _activeDeviceSelector = activeDeviceSelector;
            _gatewayNodeType = gatewayNodeType;
            _parentChannels = new Dictionary<IChannelNode, IReadOnlyList<XElement>>();
            FimletContext   = _gatewayFimlet.FimletContext;
            NodeContext     = nodeContext;
            _logger = FimletContext.Logger.CreateSubLogger("GatewayNode");

            _logger.Debug(() => "GatewayNode " + scannedNodeElements + ":" + gatewayNodeType.Description);

            _scanner = null;
            // The scanner factory receives this node before the parent channel is registered
            // below, so Name and SourceName are still null during Create. A factory that returns
            // null is treated as a construction failure.
            if (gatewayNodeType.ScannerFactory != null)
            {
                _scanner = gatewayNodeType.ScannerFactory.Create(this,
                                                                   NodeContext);
                if (_scanner == null)
                {
                    throw new GatewayFimletException(GatewayFimletErrorCode.ScanNodeFailed, this, "Failed to create scanner.");
                }
            }

            if (gatewayNodeType.MaxPendingExecutionContextsPerModule != null)
            {
                _transferPerModuleExecutionContextScheduler =
                    new ExecutionContextScheduler(FimletContext,
                                                  gatewayNodeType.MaxPendingExecutionContextsPerModule);
            }

            // Registering the first parent last sets Name and SourceName and applies the null,
            // non-empty and redundancy checks, so a bad element list makes construction fail.
            AddOrUpdateParentChannel(parentChannelNode,
                                     scannedNodeElements);
        }

#region IGatewayNode Members
        public string Name { get; private set; }
        public string SourceName { get; private set; }

        /// <summary>
        /// Returns this node rather than the inner scanner, so scans go through the logging and
        /// failure notifications in ScanAsync. Null means the type has no scanner.
        /// </summary>
        public IScanner Scanner => _scanner != null ? (IScanner)this : null;

        public string Description => _gatewayNodeType.Description;

        public Task<IChannelNode> CreateChannelNodeAsync(XElement scannedNodeElement)
        {
            // Matches on the full XML element name, and the first channel node type with that name
            // wins. For example, an element named Slot picks the first type whose
            // ScannedNodeElementName is Slot.
            ChannelNodeType channelNodeType = _gatewayNodeType.ChannelNodeTypes.FirstOrDefault(nodeType => nodeType.ScannedNodeElementName == scannedNodeElement.Name);

            // An unknown element is not thrown to the caller: it is logged and the task completes
            // with null.
            if (channelNodeType == null)
            {
                _logger.Error(() => this + ": Cannot create child node for scanned node named " + scannedNodeElement.Name);

                return Task.FromResult<IChannelNode>(null);
            }

            IChannelNode childChannelNode = new ChannelNode(_gatewayFimlet, _transferPerModuleExecutionContextScheduler, channelNodeType, this, scannedNodeElement);

            return Task.FromResult(childChannelNode);
        }

        public IReadOnlyDictionary<IChannelNode, IReadOnlyList<XElement>> ParentChannelNodes => _parentChannels;

        public void AddOrUpdateParentChannel(IChannelNode parentChannel, IReadOnlyList<XElement> scannedNodeElements)
        {
            if (parentChannel == null)
            {
                throw new ArgumentNullException(nameof(parentChannel));
            }
            if (scannedNodeElements == null)
            {
                throw new ArgumentNullException(nameof(scannedNodeElements));
            }
            if (scannedNodeElements.Count == 0)
            {
                throw new ArgumentException("scannedNodeElements must have at least 1 element");
            }
            // Example: two elements for a redundant pair are accepted only when a selector exists,
            // while a single element is accepted either way.
            if (scannedNodeElements.Count > 1 && _activeDeviceSelector == null)
            {
                throw new InvalidOperationException("More that one scanned node element is provided for a device that does not support redundancy.");
            }
            // Stores a new list, so later changes to the caller's list do not alter the stored
            // elements. Calling again for the same parent replaces its entry.
            List<XElement> scannedNode = new List<XElement>(scannedNodeElements.Count);
            scannedNode.AddRange(scannedNodeElements);

            _parentChannels[parentChannel] = scannedNode;

            // Name and SourceName follow the first element of the most recent call, whichever
            // parent that call was for.
            UpdateNameAndSourceName(scannedNodeElements[0]);
        }

        /// <summary>
        /// Each name is computed in its own try block, so one failing factory does not block the
        /// other. A missing factory or a null result gives an empty string, and an exception gives
        /// "?".
        /// </summary>
        private void UpdateNameAndSourceName(XElement latestScannedNodeElement)
        {
            // Update node name

            try
            {
                Name = _gatewayNodeType.NodeNameFactory?.CreateNodeName(this, latestScannedNodeElement) ?? string.Empty;
            }
            catch (Exception exception)
            {
                _logger.Error(() => ToString() + ": Failed to determine node name from " + latestScannedNodeElement, exception);

                Name = "?";
            }

            // Update source name

            try
            {
                SourceName = _gatewayNodeType.SourceNameFactory?.CreateNodeName(this, latestScannedNodeElement) ?? string.Empty;
            }
            catch (Exception exception)
            {
                _logger.Error(() => ToString() + ": Failed to determine node name from " + latestScannedNodeElement, exception);

                SourceName = "?";
            }
        }

        public void RemoveParentChannel(IChannelNode parentChannel)
        {
            if (parentChannel == null)
            {
                throw new ArgumentNullException(nameof(parentChannel));
            }

            // Removing does not recompute Name or SourceName. It may leave the map empty, after
            // which the connect methods throw.
            bool removed = _parentChannels.Remove(parentChannel);

            if (!removed)
            {
                throw new InvalidOperationException("Channel " + parentChannel + " is not a parent channel.");
            }
        }

        public async Task<IConnection> ConnectAsync(IFimOperationContext operationContext)
        {
            // Checked before the parent count, so a call from the wrong thread fails even on a
            // node without parents.
            FimletContext.WorkerThread.AssertThreadAffinity();

            if (_parentChannels.Count == 0)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.NodeConnectionFailed, this, "No parent channel available to connect");
            }

            // Unlike ConnectExecuteAndDisconnectAsync, this method hands the proxy back to the
            // caller after initialization.
            ConnectionProxy connectionProxy = new ConnectionProxy(NodeContext, _parentChannels, _activeDeviceSelector, _logger);

            await connectionProxy.InitializeAsync(operationContext);

            return connectionProxy;
        }

        public async Task<IConnection> ConnectAndExecuteAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            // The executor check runs before the thread check, so a null executor raises a
            // GatewayFimletException wrapping ArgumentNullException on any thread.
            if (executor == null)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.ConnectAndExecuteFailed, this, $"{nameof(ConnectAndExecuteAsync)} argument {nameof(executor)} must not be null", new ArgumentNullException(nameof(executor)));
            }

            FimletContext.WorkerThread.AssertThreadAffinity();

            if (_parentChannels.Count == 0)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.NodeConnectionFailed, this, "No parent channel available to connect");
            }

            ConnectionProxy connectionProxy = new ConnectionProxy(NodeContext, _parentChannels, _activeDeviceSelector, _logger);

            await connectionProxy.InitializeAndExecuteAsync(operationContext, executor);

            return connectionProxy;
        }

        public async Task ConnectExecuteAndDisconnectAsync(IFimOperationContext operationContext, Func<IExecutionContext, Task> executor)
        {
            if (executor == null)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.ConnectAndExecuteFailed, this, $"{nameof(ConnectAndExecuteAsync)} argument {nameof(executor)} must not be null", new ArgumentNullException(nameof(executor)));
            }

            FimletContext.WorkerThread.AssertThreadAffinity();

            if (_parentChannels.Count == 0)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.NodeConnectionFailed, this, "No parent channel available to connect");
            }

            // The proxy is used only within this call and is not returned.
            ConnectionProxy connectionProxy = new ConnectionProxy(NodeContext, _parentChannels, _activeDeviceSelector, _logger);

            await connectionProxy.InitializeExecuteAndDisconnectAsync(operationContext, executor);
        }
#endregion

#region IScanner Members

        async Task IScanner.ScanAsync(IFimOperationContext operationContext, ScanNotification scanNotification)
        {
            // Takes the first element of whichever parent the dictionary yields first. It serves
            // only as a precondition and for the log line below.
            XElement scannedNodeElement = _parentChannels.Values.FirstOrDefault()?.FirstOrDefault();
            if (scannedNodeElement == null)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.NodeConnectionFailed, this, "No parent channel found - scanning not possible.");
            }

            String invokeId = operationContext.InvokeId;
            TransferPriority priority = operationContext.Priority.Priority;
            _logger.Debug(() => ToString() + ": ScanAsync started" + Environment.NewLine +
                                "- scanned child node: " + scannedNodeElement.ToString(SaveOptions.DisableFormatting) + Environment.NewLine +
                                "- invokeId " + invokeId + Environment.NewLine +
                                "- transferPriority " + priority);

            // Each failure ends in a final scan notification instead of an exception: cancellation
            // reports Cancelled, and fimlet and other exceptions report Error, each with an empty
            // element list. An exception thrown by the notification itself inside a catch block
            // still propagates.
            try
            {
                await _scanner.ScanAsync(operationContext, scanNotification);
            }
            catch (OperationCanceledException exception)
            {
                _logger.Debug(() => "Cancelled scan " + exception.Message);
                await scanNotification(ScanState.Cancelled, Array.Empty<XElement>());
            }
            catch (Interfaces.V1.Infrastructure.FimletException exception)
            {
                _logger.Error(() => ToString() + ": Failed to scan gateway node", exception);
                await scanNotification(ScanState.Error, Array.Empty<XElement>());
            }
            catch (Exception exception)
            {
                _logger.Error(() => ToString() + ": Unexpected exception while scanning gateway node", exception);
                await scanNotification(ScanState.Error, Array.Empty<XElement>());
            }

            _logger.Debug(() => ToString() + ": ScanAsync completed" + Environment.NewLine +
                                "- invokeId " + invokeId + Environment.NewLine);
        }
#endregion

        public GatewayFimletContext FimletContext { get; }
        public GatewayNodeContext   NodeContext   { get; }

        public override string ToString()
        {
            // Manufacturer and model ids are written in lowercase hexadecimal with the invariant
            // culture, so an id of 26 appears as 1a.
            return Name + "[Manufacturer=" + _gatewayNodeType.DeviceTypeInfo.ManufacturerId.ToString("x", CultureInfo.InvariantCulture) +
                   "DeviceModel=" + _gatewayNodeType.DeviceTypeInfo.DeviceModel.ToString("x", CultureInfo.InvariantCulture) + "]";
        }
    }
}
