/*
 * Describes one gateway device type and validates its configuration once, at construction. It
 * covers which factories name, scan and select redundant devices, which child channel node types
 * exist, and an optional per-module limit on pending execution contexts. GatewayNode reads these
 * values to build its scanner, scheduler, names and child channels. All properties are read-only
 * after construction.
 */
using System;
using System.Collections.Generic;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    internal class GatewayNodeType
    {
        public GatewayNodeType(
            string                    communicationProfile,
            DeviceTypeInfo            deviceTypeInfo,
            string                    description,
            IDeviceIdentityProvider   deviceIdentityProvider          = null,
            IActiveDeviceSelectorFactory activeDeviceSelectorFactory  = null,
            INodeNameFactory          nodeNameFactory                 = null,
            INodeNameFactory          sourceNameFactory               = null,
            IGatewayNodeScannerFactory scannerFactory                 = null,
            int?                      maxPendingExecutionContextsPerModule  = null,
            params ChannelNodeType[]  channelNodeTypes)
        {
            if (communicationProfile == null)
            {
                throw new ArgumentNullException(nameof(communicationProfile));
            }
            if (nodeNameFactory == null)
            {
                throw new ArgumentNullException(nameof(nodeNameFactory));
            }
            // Redundancy needs both parts: a selector factory without an identity provider is
            // rejected, while an identity provider alone is allowed.
            if (activeDeviceSelectorFactory != null && deviceIdentityProvider == null)
            {
                throw new ArgumentException($"{nameof(deviceIdentityProvider)} must not be null if a {nameof(activeDeviceSelectorFactory)} is provided.");
            }
            // Scanner factory and channel node types go together. Omitting the params argument
            // passes an empty array, which is accepted with or without a scanner factory. Only an
            // explicit null array is rejected when a scanner factory is given.
            if (scannerFactory == null && channelNodeTypes?.Length > 0)
            {
                throw new ArgumentException($"{nameof(scannerFactory)} must not be null if {nameof(channelNodeTypes)} are provided");
            }
            if (scannerFactory != null && channelNodeTypes == null)
            {
                throw new ArgumentException($"{nameof(channelNodeTypes)} must not be null if {nameof(scannerFactory)} are provided");
            }
            CommunicationProfile       = communicationProfile;
            DeviceTypeInfo             = deviceTypeInfo;
            Description                = description;
            DeviceIdentityProvider     = deviceIdentityProvider;
            ActiveDeviceSelectorFactory = activeDeviceSelectorFactory;
            NodeNameFactory            = nodeNameFactory;
            SourceNameFactory          = sourceNameFactory;
            ScannerFactory             = scannerFactory;
            if (maxPendingExecutionContextsPerModule != null)
            {
                // Zero and negative limits are rejected, so 1 is the smallest allowed value.
                if (maxPendingExecutionContextsPerModule <= 0)
                {
                    throw new ArgumentException($"{nameof(maxPendingExecutionContextsPerModule)} must be greater than 0.");
                }

                MaxPendingExecutionContextsPerModule = maxPendingExecutionContextsPerModule;

                // A limit is set either per module or per channel, not both. A channel type whose
                // connector is a GenericConnectorFactory with its own per-channel limit fails
                // construction, and connectors of other types are not inspected.
                foreach (ChannelNodeType channelNodeType in channelNodeTypes ?? new ChannelNodeType[0])
                {
                    if (channelNodeType.ConnectorFactory is ConnectorFactories.GenericConnectorFactory channelNodeConnectorFactory)
                    {
                        if (channelNodeConnectorFactory.MaxPendingExecutionContextsPerChannel != null)
                        {
                            throw new ArgumentException("If MaxPendingExecutionContextsPerModule is set, no limitation for pending transfers must be specified per channel");
                        }
                    }
                }
            }
            // A shallow copy keeps later changes to the caller's array out of this type, and a
            // null array stays null.
            ChannelNodeTypes               = channelNodeTypes?.Clone() as ChannelNodeType[];
        }

        public string            CommunicationProfile       { get; }
        public DeviceTypeInfo    DeviceTypeInfo             { get; }
        public string            Description                { get; }
        public IDeviceIdentityProvider DeviceIdentityProvider     { get; }
        public INodeNameFactory  NodeNameFactory            { get; }
        public INodeNameFactory  SourceNameFactory          { get; }
        public IGatewayNodeScannerFactory ScannerFactory             { get; }
        public int?              MaxPendingExecutionContextsPerModule  { get; }
        public IReadOnlyCollection<ChannelNodeType> ChannelNodeTypes { get; }
        public IActiveDeviceSelectorFactory ActiveDeviceSelectorFactory { get; }
    }
}
