/*
 * Scanner factory whose scanners report the same preset elements on every scan, without contacting
 * any device.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ScannerFactories
{
    /// <summary>
    /// A gateway node scanner factory creating scanners with a fixed scan result.
    /// </summary>
    internal class FixedResultScannerFactory: IGatewayNodeScannerFactory
    {
        /// <summary>
        /// Holds the caller's sequence or array by reference, so later changes the caller makes
        /// appear in subsequent scans. A lazy sequence is enumerated by whoever consumes the
        /// notification.
        /// </summary>
        private readonly IEnumerable<XElement> _scannedNodeElements;

        public FixedResultScannerFactory(IEnumerable<XElement> scannedNodeElements)
        {
            _scannedNodeElements = scannedNodeElements;
        }

        public FixedResultScannerFactory(params XElement[] scannedNodeElements)
        {
            _scannedNodeElements = scannedNodeElements;
        }

        /// <summary>
        /// Owner and context are ignored. Each call returns a new scanner that reads its elements
        /// through this factory.
        /// </summary>
        public IScanner Create(IGatewayNode owner, GatewayNodeContext context)
        {
            Scanner scanner = new Scanner(this);

            return scanner;
        }

        private class Scanner: IScanner
        {
            private readonly FixedResultScannerFactory _owner;

            public Scanner(FixedResultScannerFactory owner)
            {
                _owner = owner;
            }

            public Task ScanAsync(IFimOperationContext operationContext, ScanNotification scanNotification)
            {
                // The returned task completes when the single NodeAvailable notification
                // completes.
                return scanNotification(ScanState.NodeAvailable, _owner._scannedNodeElements);
            }
        }
    }
}
