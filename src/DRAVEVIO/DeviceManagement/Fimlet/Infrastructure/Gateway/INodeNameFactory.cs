/*
 * Declares a contract that builds a node's name string from the node and its most recently scanned
 * element.
 */
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using System.Xml.Linq;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    #region Factory interface definition
    internal interface INodeNameFactory
    {
        string CreateNodeName(
            INodeBase node,
            XElement latestScannedNodeElement);
    }
    #endregion
}
