namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Decides whether connection tokens are shared per channel or per device. The default is None.
    /// </summary>
    internal enum ConnectionTokenSharingMode
    {
        /// <summary>
        /// no connection token
        /// </summary>
        None = 0,
        /// <summary>
        /// share per channel (third party protocol shares connection token across all connected devices -> stack per instance)
        /// </summary>
        ShareConnectionTokenPerChannel,  
        /// <summary>
        /// share per device (third party protocol requires specific connection token per device -> stack per device)
        /// </summary>
        ShareConnectionTokenPerConnectedDevice,
    }
}
