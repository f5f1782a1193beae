using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    #region Factory interface definition
    /// <summary>
    /// Factory interface for <see cref="IAddressSetter"/>.
    /// </summary>
    internal interface IAddressSetterFactory
    {
        /// <summary>
        /// Creates an instance of <see cref="IAddressSetter"/>.
        /// </summary>
        /// <param name="owner">Owning <see cref="IGatewayNode"/>.</param>
        /// <param name="context">The <see cref="GatewayNodeContext"/> instance holding all context information of the node created by this connector.</param>
        /// <returns>An instance of <see cref="IAddressSetter"/>.</returns>
        IAddressSetter Create(
            IGatewayNode owner,
            GatewayNodeContext context);
    }
    #endregion
}
