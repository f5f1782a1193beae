using System.Threading.Tasks;
using System.Xml.Linq;

using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Gets and releases connection tokens for devices directly below a parent connection.
    /// </summary>
    internal interface IConnectionTokenRequestor
    {
        /// <summary>
        /// Requests a connection token to the device identified by <paramref name="scannedChildNodeElement"/>.
        /// The device is assumed to be directly connected below <paramref name="parentConnection"/>. 
        /// </summary>
        /// <returns>The connection token.</returns>
        Task<XElement> RequestConnectionTokenAsync(
            IFimOperationContext operationContext,
            IConnection parentConnection,
            IChannelNode channelNode,
            XElement scannedChildNodeElement,
            GatewayNodeContext gatewayNodeContext);

        /// <summary>
        /// Releases a connection token to the device identified by <paramref name="scannedChildNodeElement"/>.
        /// The device is still assumed to be directly connected below <paramref name="parentConnection"/> though it might
        /// be already disconnected.
        /// This method only guarantees to succeed if preceded by <see cref="RequestConnectionTokenAsync(IFimOperationContext, IConnection, IChannelNode, XElement, GatewayNodeContext)"/> resulting in the same connection token.
        /// </summary>
        Task ReleaseConnectionTokenAsync(
            IFimOperationContext operationContext,
            IConnection parentConnection,
            IChannelNode channelNode,
            XElement scannedChildNodeElement,
            XElement connectionTokenElement,
            GatewayNodeContext gatewayNodeContext);
    }
}
