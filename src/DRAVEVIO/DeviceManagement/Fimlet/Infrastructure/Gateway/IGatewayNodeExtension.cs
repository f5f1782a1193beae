/*
 * Helpers for nodes that must have exactly one parent channel with exactly one scanned element.
 * They return that element alone, or together with its parent.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    internal static class IGatewayNodeExtension
    {
        public static XElement GetScannedNodeElementOfSingleParentChannel(this IGatewayNode gatewayNode)
        {
            int parentCount = gatewayNode.ParentChannelNodes.Count;
            // Zero or several parents raise GatewayFimletException with ScanNodeFailed, and the
            // message gives the count found, for example "found 2".
            if (parentCount == 0)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.ScanNodeFailed, gatewayNode, "Expected exactly 1 parent for gateway node " + gatewayNode.Name + " - found none.");
            }
            if (parentCount > 1)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.ScanNodeFailed, gatewayNode, "Expected exactly 1 parent for gateway node " + gatewayNode.Name + " - found " + parentCount.ToString(CultureInfo.InvariantCulture));
            }

            IReadOnlyList<XElement> scannedNodeList = gatewayNode.ParentChannelNodes.Values.Single();
            // Single throws InvalidOperationException when the parent holds several redundant
            // elements; a GatewayNode never stores an empty list.
            XElement                scannedNode     = scannedNodeList.Single();
            return scannedNode;
        }

        public static void GetSingleParentChannelAndScannedNodeElement(this IGatewayNode gatewayNode, out IChannelNode singleParentChannel, out XElement singleScannedNodeElement)
        {
            int parentCount = gatewayNode.ParentChannelNodes.Count;
            if (parentCount == 0)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.ScanNodeFailed, gatewayNode, "Expected exactly 1 parent for gateway node " + gatewayNode.Name + " - found none.");
            }
            if (parentCount > 1)
            {
                throw new GatewayFimletException(GatewayFimletErrorCode.ScanNodeFailed, gatewayNode, "Expected exactly 1 parent for gateway node " + gatewayNode.Name + " - found " + parentCount.ToString(CultureInfo.InvariantCulture));
            }

            // Get parent node tuple

            KeyValuePair<IChannelNode, IReadOnlyList<XElement>>
                parentNodeEntry = gatewayNode.ParentChannelNodes.Single();

            // Get scanned node element

            singleParentChannel = parentNodeEntry.Key;
            // Both out values are assigned only after every check has passed.
            singleScannedNodeElement = parentNodeEntry.Value.Single();
        }
    }
}
