using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    #region Factory interface definition
    /// <summary>
    /// Creates one selector per gateway node context and device identity.
    /// </summary>
    internal interface IActiveDeviceSelectorFactory
    {
        /// <summary>
        /// The device identity is passed in at creation, so each selector works with one identity
        /// fixed beforehand.
        /// </summary>
        IActiveDeviceSelector Create(
            GatewayNodeContext context,
            DeviceIdentity deviceIdentity);
    }
    #endregion
    #region Product interface definition
    /// <summary>
    /// Picks which scanned device is used: the primary device, or a backup device that matches a
    /// failed one.
    /// </summary>
    internal interface IActiveDeviceSelector
    {
        /// <summary>
        /// Determines the device (identified by its device identity, which is determined beforehand)
        /// which shall be used going forward.
        /// </summary>
        /// <param name="operationContext">Execution context of current add task (add device, scan after HW change, ...)</param>
        /// <param name="parentChannel">Parent channel of node for which the device identity shall be determined.</param>
        /// <param name="scannedNodeElements">List of <see cref="XElement"/>s as returned by ChannelNode.ScanAsync() with the following properties:
        /// - Each element is of type <see cref="Xml.NodeElement"/>',
        /// - the first element represents a normal node or device,
        /// - the following elements are optional and represent the device identities of backup devices which should be used if their
        ///   primary device (the first element) fails. The backup devices are sorted with decreasing priority (as specified by the protocol)
        /// The node element of the device type 'Xml.DeviceType.FailedDevice' may appear only as the first element.
        /// </param>
        /// <param name="scannedNodeElementOfFailedDevice">An <see cref="XElement"/> of type 'Xml.NodeElement' containing the available information
        /// of the failed device. This information will be tried to match against all backup devices.
        /// This parameter is optional, it may be <code>null</code>. This is typically the case when no failed device was found.
        /// </param>
        Task<XElement> SelectActiveDeviceAsync(
            IFimOperationContext operationContext,
            IChannelNode parentChannel,
            IReadOnlyList<XElement> scannedNodeElements,
            XElement scannedNodeElementOfFailedDevice);
    }
    #endregion
}
