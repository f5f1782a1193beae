/*
 * Immutable description of one kind of channel: the XML element name of its scanned nodes, its
 * communication profile and direction, and the factories ChannelNode uses to name, scan, set
 * addresses and connect.
 */
using System;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    class ChannelNodeType
    {
        public ChannelNodeType(XName scannedNodeElementName, string communicationProfile,
            Interfaces.V1.Gateway.CommunicationDirection? communicationDirection,
            INodeNameFactory channelNameFactory, IChannelNodeScannerFactory scannerFactory,
            INodeNameFactory sourceNameFactory = null,
            IAddressSetterFactory addressSetterFactory = null, IConnectorFactory connectorFactory = null)
        {
            if (scannedNodeElementName == null)
                throw new ArgumentNullException(nameof(scannedNodeElementName));

            if (communicationProfile == null)
                throw new ArgumentNullException(nameof(communicationProfile));

            // The scanner and connector factories must be both present or both absent. For
            // example, a scanner factory without a connector factory throws for connectorFactory,
            // and the reverse throws for scannerFactory.
            if (connectorFactory == null && scannerFactory != null)
                throw new ArgumentNullException(nameof(connectorFactory));

            if (scannerFactory == null && connectorFactory != null)
                throw new ArgumentNullException(nameof(scannerFactory));

            CommunicationProfile = communicationProfile;
            CommunicationDirection = communicationDirection;
            ScannedNodeElementName = scannedNodeElementName;
            // The channel and source name factories may be null; ChannelNode then uses an empty
            // name.
            ChannelNameFactory = channelNameFactory;
            SourceNameFactory = sourceNameFactory;
            ScannerFactory = scannerFactory;
            AddressSetterFactory = addressSetterFactory;
            ConnectorFactory = connectorFactory;
        }

        public XName ScannedNodeElementName { get; }

        public string CommunicationProfile { get; }

        public CommunicationDirection? CommunicationDirection { get; }

        public INodeNameFactory ChannelNameFactory { get; }

        public INodeNameFactory SourceNameFactory { get; }

        public IChannelNodeScannerFactory ScannerFactory { get; }

        public IAddressSetterFactory AddressSetterFactory { get; }

        public IConnectorFactory ConnectorFactory { get; }
    }
}
