/*
 * Tracks one connection's token around calls to an IConnectionTokenRequestor. A request moves
 * State from Requesting to Requested and stores the returned token, and a release moves it from
 * Releasing to Released. Invalidation only sets State. Each public method first asserts that it
 * runs on the worker thread, and the State changes have no other guard. The gateway node context
 * given to the constructor is handed to every requestor call.
 */
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
    /// <summary>
    /// Holds the connection token of one connection, requested and given back through the
    /// <see cref="IConnectionTokenRequestor"/>.
    /// </summary>
    internal class ConnectionTokenManager
    {
        private readonly GatewayNodeContext _context;
        private readonly IConnectionTokenRequestor _connectionTokenRequestor;

        public ConnectionTokenManager(GatewayNodeContext context, ILogger logger, IConnectionTokenRequestor connectionTokenRequestor)
        {
            _context = context;
            _connectionTokenRequestor = connectionTokenRequestor;
            // The worker thread is read from the node context's fimlet context, not passed in
            // separately, so the affinity checks test against that thread.
            WorkerThread = context.FimletContext.WorkerThread;
            Logger = logger;
            // A new manager starts in the same state that a finished release leaves.
            State = ConnectionTokenState.Released;
        }

        protected IWorkerThread WorkerThread { get; }

        protected ILogger Logger { get; }

        public ConnectionTokenState State { get; private set; }

        /// <summary>
        /// The token last requested; null until the first request.
        /// </summary>
        public XElement ConnectionToken { get; private set; }

        public virtual async Task<XElement> RequestConnectionTokenAsync(IFimOperationContext operationContext, IConnection parentConnection, IChannelNode ownerNode, XElement scannedChildNodeElement, string invokeId, TransferPriority priority)
        {
            WorkerThread.AssertThreadAffinity();
            Logger.Debug(() => $"ConnectionTokenManager.RequestConnectionTokenAsync invokeId {invokeId} priority {priority}");

            // If the requestor throws, State stays Requesting and ConnectionToken keeps its
            // previous value, because neither of the next two assignments runs.
            State = ConnectionTokenState.Requesting;
            ConnectionToken = await _connectionTokenRequestor.RequestConnectionTokenAsync(operationContext, parentConnection, ownerNode, scannedChildNodeElement, _context);
            State = ConnectionTokenState.Requested;

            return ConnectionToken;
        }

        public virtual async Task ReleaseConnectionTokenAsync(IFimOperationContext operationContext, IChannelNode channelNode, IConnection parentConnection, XElement scannedChildNodeElement, XElement connectionTokenElement)
        {
            WorkerThread.AssertThreadAffinity();
            // A null token element adds nothing after the method name, because concatenating a
            // null string yields the prefix alone.
            Logger.Debug(() => "ConnectionTokenManager.ReleaseConnectionTokenAsync " + connectionTokenElement?.ToString(SaveOptions.DisableFormatting));

            State = ConnectionTokenState.Releasing;
            // The element passed in is what gets released; the ConnectionToken property is not
            // cleared and still holds the last requested token afterwards.
            await _connectionTokenRequestor.ReleaseConnectionTokenAsync(operationContext, parentConnection, channelNode, scannedChildNodeElement, connectionTokenElement, _context);
            State = ConnectionTokenState.Released;
        }

        /// <summary>
        /// Marks the token as no longer valid, so the next request asks for a new one.
        /// </summary>
        public virtual void InvalidateConnectionToken(XElement invalidatedConnectionToken)
        {
            WorkerThread.AssertThreadAffinity();
            Logger.Debug(() => "ConnectionTokenManager.InvalidateConnectionToken " + invalidatedConnectionToken?.ToString(SaveOptions.DisableFormatting));

            // The requestor is not called and ConnectionToken is left unchanged; only State
            // records the invalidation.
            State = ConnectionTokenState.Invalidated;
        }
    }
}
