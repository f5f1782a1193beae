/*
 * Builds a node name from a configured format string by replacing the "{tag}" and "{address}"
 * placeholders with values read from the latest scanned connection-point element. The element's
 * name picks the protocol parser that supplies the tag and address.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.NodeNameFactories
{
    public sealed class NodeNameFactory : INodeNameFactory
    {
        private readonly string _formatString;

        public NodeNameFactory(string format)
        {
            _formatString = format;
        }

        public string CreateNodeName(INodeBase node, XElement latestScannedNodeElement)
        {
            // A format with no "{" is returned unchanged before any parsing, so even an
            // unrecognised element passes here.
            if(!_formatString.Contains("{"))
            {
                return _formatString;
            }

            string address;
            string tag;
            string nameFormat;

            if (latestScannedNodeElement.Name == GenericProtocol.ConnectionPointElementName)
            {
                GenericProtocol.ParseConnectionPointElement(latestScannedNodeElement, out address, out _, out _, out _, out tag, out _);
            }
            else if(latestScannedNodeElement.Name == ProfibusProtocol.ConnectionPointElementName)
            {
                var connectionPoint = ProfibusProtocol.ParseConnectionPointElement(latestScannedNodeElement);
                tag = connectionPoint.Orderid;
                // Invariant culture keeps the numeric address text the same on every machine
                // locale.
                address = connectionPoint.Address.ToString(CultureInfo.InvariantCulture);
            }
            else if(latestScannedNodeElement.Name == ProfinetProtocol.ConnectionPointElementName)
            {
                var connectionPoint = ProfinetProtocol.ParseConnectionPointElement(latestScannedNodeElement);
                // An empty or whitespace DNS name falls back to the MAC address, so tag and
                // address then match.
                tag = String.IsNullOrWhiteSpace(connectionPoint.DnsName) ? connectionPoint.MacAddress : connectionPoint.DnsName; 
                address = connectionPoint.MacAddress;
            }
            else
            {
                // Any other element kind throws instead of producing a name.
                throw new GatewayFimletException(
                    GatewayFimletErrorCode.DeviceModelIsAmbiguous, node, 
                    $"Expected scanned node element named {GenericProtocol.ConnectionPointElementName}or {ProfibusProtocol.ConnectionPointElementName}", null);
            }

            // Matching is literal and case-sensitive: "Dev {tag}@{address}" with tag "A" and
            // address "7" gives "Dev A@7", and other brace text stays unchanged.
            nameFormat = _formatString.Replace("{tag}", tag).Replace("{address}", address);

            return nameFormat;
        }
    }
}
