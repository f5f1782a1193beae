using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;

using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Sends transfer requests to a device through its connection and returns the responses.
    /// </summary>
    internal interface ITransferRequestForwarder
    {
        /// <summary>
        /// Creates the transfer requests directed to the remote rediscover in order to 
        /// detect HW changes.
        /// </summary>
        Task<IEnumerable<XElement>> ForwardTransferRequestAsync(
            IFimOperationContext operationContext, 
            GenericConnection connection, 
            IConnection parentConnection,
            XElement connectionStateElement,
            IEnumerable<XElement> requests, 
            ILogger logger);
    }
}
