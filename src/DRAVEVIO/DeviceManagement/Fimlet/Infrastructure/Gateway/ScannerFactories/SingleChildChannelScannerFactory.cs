/*
 * Channel node scanner factory whose scanners report the owning channel's own scanned element as
 * the one available node.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ScannerFactories
{
    /// <summary>
    /// A gateway node scanner factory creating scanner that announce the scanned node element of the owner channel node
    /// as the scanned node.
    /// </summary>
    internal class SingleChildChannelScannerFactory: IChannelNodeScannerFactory
    {
        /// <summary>
        /// The context argument is not used.
        /// </summary>
        public IScanner Create(ChannelNode owner, GatewayNodeContext context)
        {
            return new Scanner(owner);
        }

        private class Scanner: IScanner
        {
            private readonly IEnumerable<XElement> _scannedNodeElements;

            internal Scanner(IChannelNode channelNode)
            {
                // Reads the channel's element once, when the scanner is created, so a later change
                // to the channel's ScannedNodeElement property is not seen.
                _scannedNodeElements = new[]{channelNode.ScannedNodeElement };
            }

            public async Task ScanAsync(IFimOperationContext operationContext, ScanNotification scanNotification)
            {
                // Every scan reports NodeAvailable with this one-element list and does not access
                // the device.
                await scanNotification(ScanState.NodeAvailable, _scannedNodeElements);
            }
        }

        
    }
}
