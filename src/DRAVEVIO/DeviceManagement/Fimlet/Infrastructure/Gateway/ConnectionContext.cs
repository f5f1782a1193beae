/*
 * Holds per-connection state: the owning node context, the scanned child element (which can be
 * replaced), and a string-keyed property bag that starts empty for code to store values in.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    class ConnectionContext
    {
        internal ConnectionContext(GatewayNodeContext nodeContext, XElement scannedChildNodeElement)
        {
            NodeContext = nodeContext;
            ScannedChildNodeElement = scannedChildNodeElement;
            PropertyBag = new Dictionary<string, object>();
        }

        public GatewayNodeContext NodeContext { get; }

        public XElement ScannedChildNodeElement { get; set; }

        public Dictionary<string, object> PropertyBag { get; }
    }
}
