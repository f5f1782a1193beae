/*
 * Tells the gateway infrastructure which devices this fimlet handles. Create builds two PROFINET
 * device node types that differ only in device type code and description. Both point at one shared
 * PROFIBUS PA channel node type, and Create wraps them in a GatewayFimlet named for the switch
 * family. The channel type sends scanning to ProfibusScannerFactory and request forwarding to
 * ProfibusTransferRequestForwarder, so device discovery and later reads and writes below each
 * channel go through those classes. Create holds no state and builds a fresh graph of objects on
 * each call.
 */
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.NodeNameFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using System.Collections.Generic;

namespace AplSwitchesFimlet
{
    public class GatewayFimletFactory : IGatewayFimletFactory
    {
        /// <summary>
        /// Shared by both DeviceTypeInfo entries below, so both node types always carry the same
        /// manufacturer id.
        /// </summary>
        private const uint ManufacturerId = 93;

        public IGatewayFimlet Create()
        {
            var gatewayNodeTypes = new List<GatewayNodeType>();

            // One instance goes into the channelNodeTypes of both device node types, so any change
            // to it applies to both switch models. Its scannedNodeElementName is taken from
            // ChannelScannerFactory, which is also the scanner factory given to both device node
            // types.
            var profibusPaChannelNodeType = new ChannelNodeType(
                scannedNodeElementName: ChannelScannerFactory.ProfibusPaChannelIdentifier, 
                communicationProfile: ProfibusProtocol.CommunicationProfilePa, 
                communicationDirection: null, 
                channelNameFactory: new ChannelNameFactory(), 
                scannerFactory: new ProfibusScannerFactory(), 
                sourceNameFactory: new ChannelNameFactory(), 
                addressSetterFactory: null, 
                connectorFactory: new GenericConnectorFactory(
                    transferRequestForwarder: new ProfibusTransferRequestForwarder(), 
                    connectionTokenSharingMode: ConnectionTokenSharingMode.None, 
                    connectionTokenRequestor: null, 
                    connectionInitializer: null, 
                    maxPendingExecutionContextsPerChannel: 1));

            // The two entries are identical apart from deviceType and description. Both name nodes
            // from the same templates: 'ARS, {tag}' for the node and '{tag}' for the source.
            gatewayNodeTypes.Add(new GatewayNodeType(
                communicationProfile: ProfinetProtocol.CommunicationProfile, 
                deviceTypeInfo: new DeviceTypeInfo(
                    nodeTypeName: ProfinetProtocol.CommunicationProfile, 
                    version: "1", 
                    branch: "", 
                    manufacturerId: ManufacturerId, 
                    deviceType: 0x2005, 
                    revision: new DeviceRevision(1)), 
                description: "Ethernet-APL Rail Switch ic", 
                deviceIdentityProvider: null, 
                activeDeviceSelectorFactory: null, 
                nodeNameFactory: new NodeNameFactory("ARS, {tag}"), 
                sourceNameFactory: new NodeNameFactory("{tag}"), 
                scannerFactory: new ChannelScannerFactory(), 
                maxPendingExecutionContextsPerModule: null, 
                channelNodeTypes: new[] { profibusPaChannelNodeType }));

            gatewayNodeTypes.Add(new GatewayNodeType(
                communicationProfile: ProfinetProtocol.CommunicationProfile, 
                deviceTypeInfo: new DeviceTypeInfo(
                    nodeTypeName: ProfinetProtocol.CommunicationProfile, 
                    version: "1", 
                    branch: "", 
                    manufacturerId: ManufacturerId, 
                    deviceType: 0x2006, 
                    revision: new DeviceRevision(1)), 
                description: "Ethernet-APL Rail Switch ia", 
                deviceIdentityProvider: null, 
                activeDeviceSelectorFactory: null, 
                nodeNameFactory: new NodeNameFactory("ARS, {tag}"), 
                sourceNameFactory: new NodeNameFactory("{tag}"), 
                scannerFactory: new ChannelScannerFactory(), 
                maxPendingExecutionContextsPerModule: null, 
                channelNodeTypes: new[] { profibusPaChannelNodeType }));

            return new GatewayFimlet("Ethernet-APL Switches", gatewayNodeTypes);
        }
    }
}
