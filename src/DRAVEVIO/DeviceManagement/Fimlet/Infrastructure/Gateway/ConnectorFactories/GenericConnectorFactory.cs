using System;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Factory that creates any kind of <see cref="IConnector"/> that are based on different combinations of the parameters.
    /// <para>
    /// Which combination that is used by a certain Connector is defined by the parameters to
    /// <see cref="Create"/>.
    /// </para>
    /// <para>
    /// The Gateways that want to use this factory class needs to instantiate this class and also pass an implementation
    /// of <see cref="IConnectionInitializer"/> to the constructor if the Fimlet has 'initialization' requirement on the connection, see description for
    /// intialization in <see cref="IConnection"/>.
    /// </para>
    /// </summary>
    /// <remarks>
    /// Supports the following scenarios:
    /// <para>
    /// - Connect and perform transfer on the live connection. No 'initialization' of the connection and no 'garbage collection' of the connection is required.
    /// </para>
    /// <para>
    /// - Connect, initialize, use, and cleanup connection. Only 'initialization' and 'cleanup' of the connection is required, no refresh of connection status.
    /// </para>
    /// <para>
    /// - Connect, initialize, periodically refresh connection status, grabage collect connection. Both 'initialization' of the connection and 'garbage collection' of the connection is required, including periodic refresh.
    /// </para>
    /// </remarks>
    internal class GenericConnectorFactory : IConnectorFactory
    {
        /// <summary>
        /// The sharing mode, requestor and initializer are fixed for the lifetime of the factory
        /// and are shared by every connector it creates.
        /// </summary>
        public GenericConnectorFactory(ITransferRequestForwarder transferRequestForwarder, ConnectionTokenSharingMode connectionTokenSharingMode = ConnectionTokenSharingMode.None, IConnectionTokenRequestor connectionTokenRequestor = null, IConnectionInitializer connectionInitializer = null, int? maxPendingExecutionContextsPerChannel = null)
        {
            // Zero or a negative limit is rejected. Null means no limit is passed on to the
            // connections.
            if (maxPendingExecutionContextsPerChannel.HasValue && maxPendingExecutionContextsPerChannel.Value <= 0)
            {
                throw new ArgumentException("maxPendingExecutionContextsPerChannel must be either null or a value > 0");
            }

            if (transferRequestForwarder == null)
            {
                throw new ArgumentNullException(nameof(transferRequestForwarder));
            }

            // Any sharing mode needs a requestor, because the shared managers are built from it.
            // Only None mode may leave it null.
            if (connectionTokenSharingMode != ConnectionTokenSharingMode.None && connectionTokenRequestor == null)
            {
                throw new ArgumentException("Missing ConnectionTokenRequestor");
            }

            TransferRequestForwarder = transferRequestForwarder;
            ConnectionInitializer = connectionInitializer;
            ConnectionTokenSharingMode = connectionTokenSharingMode;
            ConnectionTokenRequestor = connectionTokenRequestor;
            MaxPendingExecutionContextsPerChannel = maxPendingExecutionContextsPerChannel;
        }

        /// <summary>
        /// Each call builds a new connector, and with it a new token sharing state, so tokens are
        /// never shared across channels or across connectors.
        /// </summary>
        public IConnector Create(IChannelNode owner, GatewayNodeContext context)
        {
            var connector = new GenericConnector(this, owner, context);
            return connector;
        }

        internal ConnectionTokenSharingMode ConnectionTokenSharingMode { get; }

        internal IConnectionTokenRequestor ConnectionTokenRequestor { get; }

        internal int? MaxPendingExecutionContextsPerChannel { get; }

        internal ITransferRequestForwarder TransferRequestForwarder { get; }

        /// <summary>
        /// This may be null when the Fimlet has no initialization requirement on its connections.
        /// </summary>
        public IConnectionInitializer ConnectionInitializer { get; }
    }
}
