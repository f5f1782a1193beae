
using System.Threading.Tasks;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Hooks that run right after a connection is made and right before it is closed.
    /// </summary>
    internal interface IConnectionInitializer
    {
        /// <summary>
        /// Called immediately after connection has been established
        /// </summary>
        Task InitializeAsync(ConnectionContext context);

        /// <summary>
        /// Called immediately before connection will be disconnected
        /// </summary>
        Task UninitializeAsync(ConnectionContext context);
    }
}
