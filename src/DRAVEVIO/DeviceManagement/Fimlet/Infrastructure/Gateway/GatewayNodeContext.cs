/*
 * Per-node state that the node passes to its scanner factory and its connection proxies: the
 * fimlet context and a mutable string-keyed property bag.
 */
using System.Collections.Generic;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    internal class GatewayNodeContext
    {
        public GatewayNodeContext(GatewayFimletContext fimletContext)
        {
            FimletContext = fimletContext;
            
            PropertyBag = new Dictionary<string, object>();
        }

        public GatewayFimletContext              FimletContext { get; }
        public Dictionary<string, object> PropertyBag   { get; }
    }
}
