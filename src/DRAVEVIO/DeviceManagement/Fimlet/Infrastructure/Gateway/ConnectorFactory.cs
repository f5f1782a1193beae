using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using System;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    #region Factory interface definition
    /// <summary>
    /// Factory interface for <see cref="IConnector"/>.
    /// </summary>
    internal interface IConnectorFactory
    {
        /// <summary>
        /// Creates an instance of <see cref="IConnector"/>.
        /// </summary>
        /// <param name="owner">Owning channel node.</param>
        /// <param name="context">The <see cref="GatewayNodeContext"/> instance holding all context information of the node created by this connector.</param>
        /// <returns>An instance of <see cref="IConnector"/>.</returns>
        IConnector Create(
            IChannelNode owner,
            GatewayNodeContext context);
    }
    #endregion
    #region Product interface definition
    /// <summary>
    /// Connects to a device described by a scanned node element. The three methods differ in
    /// whether an executor runs and whether the connection stays open.
    /// </summary>
    internal interface IConnector
    {
        /// <summary>
        /// Connects to the device identified by <paramref name="scannedChildNodeElement"/>.
        /// </summary>
        Task<IConnection> ConnectAsync(
            IFimOperationContext operationContext,
            XElement scannedChildNodeElement,
            ExecutionContextScheduler executionContextScheduler);

        /// <summary>
        /// Connects to the device identified by <paramref name="scannedChildNodeElement"/>
        /// and runs <paramref name="executor"/> on the established connection.
        /// </summary>
        Task<IConnection> ConnectAndExecuteAsync(
            IFimOperationContext operationContext,
            XElement scannedChildNodeElement,
            ExecutionContextScheduler executionContextScheduler,
            Func<IExecutionContext, Task> executor);

        /// <summary>
        /// Connects to the device identified by <paramref name="scannedChildNodeElement"/>,
        /// runs <paramref name="executor"/> and disconnects afterwards.
        /// </summary>
        Task ConnectExecuteAndDisconnectAsync(
            IFimOperationContext operationContext,
            XElement scannedChildNodeElement,
            ExecutionContextScheduler executionContextScheduler,
            Func<IExecutionContext, Task> executor);
    }
    #endregion
}
