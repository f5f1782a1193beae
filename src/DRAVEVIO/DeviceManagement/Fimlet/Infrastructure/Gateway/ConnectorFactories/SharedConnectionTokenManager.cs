namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
	using System;
	using System.Threading.Tasks;
	using System.Xml.Linq;
	using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
	using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

	/// <summary>
	/// Lets several channel connections share one connection token, counting users so that only the
	/// last release gives the token back.
	/// </summary>
	internal sealed class SharedConnectionTokenManager : ConnectionTokenManager
	{
		private readonly XElement _scannedChildNodeElement;
		private uint _usageCount;

         public SharedConnectionTokenManager(GatewayNodeContext context, ILogger logger, IConnectionTokenRequestor connectionTokenRequestor)
            : base(context, logger, connectionTokenRequestor)
        {
			_scannedChildNodeElement = null;
			// Without a scanned element, every instance built this way shares one fixed key, so
			// all channels share one token.
			Key = "ShareConnectionTokenPerChannel";
		}

		public SharedConnectionTokenManager(GatewayNodeContext context, ILogger logger, IConnectionTokenRequestor connectionTokenRequestor, XElement scannedChildNodeElement)
			: base(context, logger, connectionTokenRequestor)
		{
			_scannedChildNodeElement = scannedChildNodeElement;
			// The key is the unformatted XML of the scanned element, so two channels share a token
			// only when their elements serialize identically.
			Key = scannedChildNodeElement.ToString(SaveOptions.DisableFormatting);
		}

		public string Key { get; }

		public uint UsageCount => _usageCount;

		public override async Task<XElement> RequestConnectionTokenAsync(IFimOperationContext operationContext, IConnection parentConnection, IChannelNode ownerNode, XElement scannedChildNodeElement, string invokeId, TransferPriority priority)
		{
			WorkerThread.AssertThreadAffinity();

			Logger.Debug(() => $"SharedConnectionTokenManager.RequestConnectionTokenAsync >{State}");

			// In Requested state the existing token is reused without another request; every other
			// state requests a fresh one first.
			switch (State)
			{
				case ConnectionTokenState.Released:
				case ConnectionTokenState.Requesting:
				case ConnectionTokenState.Releasing:
				case ConnectionTokenState.Invalidated:
					await base.RequestConnectionTokenAsync(operationContext, parentConnection, ownerNode, scannedChildNodeElement, invokeId, priority);
					break;
			}

			// Counted on every call, including the first one that did the actual request, so each
			// caller must release exactly once.
			_usageCount++;
			return ConnectionToken;
		}

        public override async Task ReleaseConnectionTokenAsync(IFimOperationContext operationContext, IChannelNode channelNode, IConnection parentConnection, XElement scannedChildNodeElement, XElement connectionTokenElement)
        {
            WorkerThread.AssertThreadAffinity();

            // A release for a token other than the current one, or while not Requested, is dropped
            // without touching the count, so stale holders of an invalidated token cannot release
            // the new one.
            if (State != ConnectionTokenState.Requested || !connectionTokenElement.ToString(SaveOptions.DisableFormatting).Equals(ConnectionToken.ToString(SaveOptions.DisableFormatting)))
            {
                // There are situations that lead to already invalidated tokens continues to exist but struck waiting for 
                // release because there is an open connection that is using this connection token while the token 
                // has already been removed as not existing when called invalidated on other connections.
                Logger.Info(() => $"SharedConnectionTokenManager: ReleaseConnectionTokenAsync ignored - token {connectionTokenElement.ToString(SaveOptions.DisableFormatting)} already invalidated by another connection that shares the token.");
                return;
            }

			switch (State)
			{
				case ConnectionTokenState.Requested:
					{
						// Decremented only in Requested state, where the count is at least one
						// from the matching request, so it does not wrap below zero.
						_usageCount--;
						if (_usageCount > 0)
						{
							// There are other users of this token, so don't release it.
							return;
						}

						// Reached only when the last user releases, for example three requests
						// then the third release.
						await base.ReleaseConnectionTokenAsync(operationContext, channelNode, parentConnection, scannedChildNodeElement, connectionTokenElement);
						break;
					}

				case ConnectionTokenState.Released:
				case ConnectionTokenState.Requesting:
				case ConnectionTokenState.Releasing:
				case ConnectionTokenState.Invalidated:
					break;
			}
		}

		public override void InvalidateConnectionToken(XElement invalidatedConnectionToken)
		{
			WorkerThread.AssertThreadAffinity();
			
			if (State != ConnectionTokenState.Requested || !invalidatedConnectionToken.ToString(SaveOptions.DisableFormatting).Equals(ConnectionToken.ToString(SaveOptions.DisableFormatting)))
			{
                // There are situations that lead to already invalidated tokens continues to exist but struck waiting for 
                // release because there is an open connection that is using this connection token while the token 
                // has already been removed as not existing.  Return without invalidating this token.
				Logger.Info(() => $"SharedConnectionTokenManager: Ignoring InvalidateConnectionToken - token {invalidatedConnectionToken.ToString(SaveOptions.DisableFormatting)} already invalidated by previous call");
				return;
			}

			// Invalidation drops all users at once, so any later releases of this token are
			// ignored by the check in ReleaseConnectionTokenAsync.
			_usageCount = 0;

			base.InvalidateConnectionToken(invalidatedConnectionToken);
		}
	}
}
