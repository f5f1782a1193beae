using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    #region Factory interface definition
    /// <summary>
    /// Factory interface for <see cref="IScanner"/> for gateway nodes.
    /// </summary>
    internal interface IGatewayNodeScannerFactory
    {
        /// <summary>
        /// Creates an instance of <see cref="IScanner"/>.
        /// </summary>
        /// <param name="owner">Owning <see cref="IGatewayNode"/>.</param>
        /// <param name="context">The <see cref="GatewayNodeContext"/> instance holding all context information of the node created by this connector.</param>
        /// <returns>An instance of <see cref="IScanner"/>.</returns>
        IScanner Create(
            IGatewayNode owner,
            GatewayNodeContext context);
    }
    #endregion
}
