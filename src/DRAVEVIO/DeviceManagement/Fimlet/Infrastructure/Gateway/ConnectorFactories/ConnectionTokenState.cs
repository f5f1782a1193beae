namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Where a <see cref="ConnectionTokenManager"/> stands with its connection token.
    /// </summary>
    internal enum ConnectionTokenState
    {
        Released = 0,
        Requesting,
        Requested,
        Releasing,
        Invalidated,
    }
}
