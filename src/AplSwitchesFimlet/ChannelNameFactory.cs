/*
 * Names a scanned node with the channel attribute value from its latest scanned element, so node
 * names match the channel names the channel scanner writes.
 */
namespace AplSwitchesFimlet
{
    using System.Xml.Linq;
    using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway;
    using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

    internal class ChannelNameFactory : INodeNameFactory
    {
        public ChannelNameFactory()
        {
        }

        public string CreateNodeName(INodeBase node, XElement latestScannedNodeElement)
        {
            return latestScannedNodeElement.Attribute(ChannelScannerFactory.ChannelAttributeName).Value;
        }
    }
}
