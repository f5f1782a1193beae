/*
 * Declares the contract for asynchronously deriving a DeviceIdentity from a scanned node element
 * and the parent channel it was found under.
 */
using System.Threading.Tasks;
using System.Xml.Linq;

using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    #region Factory interface definition
    internal interface IDeviceIdentityProvider
    {
        Task<DeviceIdentity> DetermineDeviceIdentityAsync(
            IChannelNode parentChannel,
            XElement scannedNodeElement);
    }
    #endregion
}
