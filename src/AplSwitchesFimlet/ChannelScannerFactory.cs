/*
 * Discovers the fieldbus channels behind a PROFINET connection and reports each one as an
 * XElement. The factory gives each owner node a new ProfibusChannelScanner. ScanAsync connects
 * through the owner and reads identification data to list the slot and subslot addresses
 * (FapLocation). For each address it reads a device count and, when devices exist, a channel name.
 * It always disconnects, and it sends one Completed notification. FapLocation.FromXElement reads
 * the attributes written here back into an address.
 */
namespace AplSwitchesFimlet
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway;
    using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;
    using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
    using AplSwitchesFimlet.Helper;

    /// <summary>
    /// Holds the element and attribute names that the scanner, FapLocation.FromXElement and
    /// ChannelNameFactory all rely on, so renaming one changes what the others can read.
    /// </summary>
    internal class ChannelScannerFactory : IGatewayNodeScannerFactory
    {
        public const string ProfibusPaChannelIdentifier = "ProfibusPa";

        public const string FapApiAttributeName = "fapApi";
        public const string FapSlotAttributeName = "fapSlot";
        public const string FapSubSlotAttributeName = "fapSubSlot";
        public const string ChannelAttributeName = "channel";
        public const string DeviceIdentAttributeName = "ident";
        public const string DeviceAddressAttributeName = "address";

        /// <summary>
        /// Each call returns an independent scanner, and scanners share no state.
        /// </summary>
        public IScanner Create(IGatewayNode owner, GatewayNodeContext context)
        {
            return new ProfibusChannelScanner(owner, context);
        }

        /// <summary>
        /// Needs an owner that implements INodeWithMultipleParents; ScanAsync casts to it and
        /// throws InvalidCastException otherwise.
        /// </summary>
        internal class ProfibusChannelScanner : IScanner
        {
            /// <summary>
            /// Record addressing used by the reads: 0xF000 is read on the DAP at slot 0, subslot 1;
            /// 0x2000 and 0x2003 are read on each found address.
            /// </summary>
            private const ushort PNFieldbusIntegrationApi = 0x4600;
            private const ushort PNDapSlot = 0;
            private const ushort PNDapSubSlotDevice = 1;
            private const ushort PNDapIndexRealIdentificationDataForOneApi = 0xF000;
            private const ushort PNFapIndexNumOfDevices = 0x2000;
            private const ushort PNFapIndexChannelName = 0x2003;
            private readonly IGatewayNode _owner;
            private readonly GatewayNodeContext _context;
            private readonly DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.ILogger _logger;
            
            public ProfibusChannelScanner(IGatewayNode owner, GatewayNodeContext context)
            {
                _owner = owner;
                _context = context;
                _logger = context.FimletContext.Logger.CreateSubLogger(nameof(ProfibusChannelScanner));
            }

            /// <summary>
            /// Exceptions from either scan step escape after the disconnect, so scanNotification is
            /// called only when the whole scan succeeds.
            /// </summary>
            public async Task ScanAsync(IFimOperationContext operationContext, ScanNotification scanNotification)
            {
                var scannedChannels = new List<XElement>();

                IConnection profinetConnection = await ((INodeWithMultipleParents)_owner).ConnectAsync(operationContext);

                try
                {
                    // Set inside the ExecuteAsync callback; the null check below covers the case
                    // where the callback never assigns it.
                    List<FapLocation> faps = null;

                    await profinetConnection.ExecuteAsync(operationContext, async (ec) =>
                    {
                        faps = await ScanFieldbusChannelsAsync(ec);
                    });

                    if ((faps != null) && (faps.Count > 0))
                    {
                        // Each address gets its own ExecuteAsync call and a 1-based channel
                        // number, so the first address found becomes channel 1, with default name
                        // "S1".
                        for (int i = 0; i < faps.Count; i++)
                        {
                            XElement channel = null;
                            await profinetConnection.ExecuteAsync(operationContext, async (ec) =>
                            {
                                // The callback reads the shared loop variable i, so this relies on
                                // ExecuteAsync finishing the callback before the loop increments
                                // it.
                                channel = await ScanChannelAsync(ec, faps[i], (ushort)(i + 1));
                            });

                            // Addresses that report zero devices come back as null and produce no
                            // channel.
                            if (channel != null)
                            {
                                scannedChannels.Add(channel);
                            }
                        }
                    }
                }

                finally
                {
                    // Runs even when a read throws, so the connection opened above is always
                    // released.
                    await profinetConnection.DisconnectAsync(operationContext);
                }

                // When no channel was found, one placeholder named "S" is reported. It has no
                // fapApi, fapSlot or fapSubSlot attributes, so FapLocation.FromXElement returns
                // null for it.
                if (scannedChannels.Count == 0)
                {
                    scannedChannels.Add(new XElement(ProfibusPaChannelIdentifier,
                        new XAttribute(ChannelAttributeName, 'S')));
                }

                await scanNotification(ScanState.Completed, scannedChannels);
            }

            /// <summary>
            /// A failed read throws. A response without the requested API returns an empty list,
            /// which leads to the placeholder channel. Otherwise the list holds one address per
            /// subslot of every slot.
            /// </summary>
            private async Task<List<FapLocation>> ScanFieldbusChannelsAsync(IExecutionContext executionContext)
            {
                var result = new List<FapLocation>();
                var realIdentForOneApiRequest = ProfinetProtocol.CreateSendDataElement(
                    ProfinetProtocol.ProfinetOperationType.READ,
                    PNFieldbusIntegrationApi,
                    PNDapSlot,
                    PNDapSubSlotDevice,
                    PNDapIndexRealIdentificationDataForOneApi); 
                
                _logger.Debug(() => $"ScanFieldbusChannelsAsync {realIdentForOneApiRequest}");

                XElement realIdentForOneApiResponse =
                    await executionContext.TransferAsync(realIdentForOneApiRequest, executionContext.OperationContext.CancellationToken);
                var profinetResponse = new ProfinetResponse(realIdentForOneApiResponse);
                
                // A failed identification read is fatal to the whole scan and is rethrown as
                // TransferDataFailed with the underlying exception attached.
                if (!profinetResponse.Success)
                {
                    _logger.Error(() => "ScanFieldbusChannelsAsync: RealIdentificationDataForOneApi call failed", profinetResponse.Exception);
					throw new GatewayFimletException(GatewayFimletErrorCode.TransferDataFailed, executionContext.Connection.ConnectedChannel, "ScanFieldbusChannelsAsync: RealIdentificationDataForOneApi call failed", profinetResponse.Exception);
				}

				// Analyze response
				var ofOneApi = new RealIdentificationDataBlock(profinetResponse.ResponseData);
                var fieldbusIntegrationApi = ofOneApi.Apis.Find(
                    (RealIdentificationDataBlock.Api api) => api.ApiNumber == PNFieldbusIntegrationApi);
                // Logged as an error but not thrown, so the scan still completes.
                if (fieldbusIntegrationApi == null)
                {
                    _logger.Error(() => "ScanFieldbusChannelsAsync: Requested API was not returned");
                    return result;
                }

				// This method walks the scanned PROFINET tree structure and collect a list of exposed PROFIBUS channel FAP addressing elements.
				/* 
				 * | Element | Property | DRAVEVIO API specific values | Example value A | Example value B |
                 * | dap     | api      | PNFieldbusIntegrationApi (0x4600)| 17920            | 17920               |
                 * | dap     | slot     | PNDapSlot (0)              | 0                | 0                   |
                 * | slot    | number   | 0...i (Per FAP hierarchy)  | 0 (for FAP 1)    | 0,1                 |
                 * | subSlot | number   | 0...j (Per FAP hierarchy)  | 1 (for FAP 1)    | 1 (for FAP 1&2)     |
				 */

				foreach (var dap in fieldbusIntegrationApi.Slots)
                {
                    foreach (var subSlot in dap.Subslots)
                    {
                        // The list follows the slot and subslot order of the response, and that
                        // order sets channel numbering. Example: slots 0 and 1, each with subslot
                        // 1, give (0x4600,0,1) and (0x4600,1,1), which become channels 1 and 2.
                        result.Add(new FapLocation((ushort)fieldbusIntegrationApi.ApiNumber, dap.SlotNumber, subSlot.SubslotNumber));
                        _logger.Debug(() => $"ScanFieldbusChannelsAsync API={fieldbusIntegrationApi.ApiNumber} Slot={dap.SlotNumber} Slot.ModuleIdentNumber={dap.ModuleIdentNumber} Subslot={subSlot.SubslotNumber} Subslot.SubmoduleIdentNumber={subSlot.SubmoduleIdentNumber}");
                    }
                }

                return result;
            }
            
            /// <summary>
            /// Reads the device count and, only when it is non-zero, the channel name. Returns null
            /// for an empty channel and throws if the count cannot be read.
            /// </summary>
            private async Task<XElement> ScanChannelAsync(
                IExecutionContext executionContext,
                FapLocation fapAddress,
                ushort channel)
            {
                _logger.Debug(() => $"ScanChannelAsync channel={channel} API={fapAddress.Api} Slot={fapAddress.Slot} Subslot={fapAddress.SubSlot}");

                var numDevicesRequest = ProfinetProtocol.CreateSendDataElement(
                    ProfinetProtocol.ProfinetOperationType.READ,
                    fapAddress.Api,
                    fapAddress.Slot,
                    fapAddress.SubSlot,
                    PNFapIndexNumOfDevices);

                XElement numOfDevicesResponse =
                    await executionContext.TransferAsync(numDevicesRequest, executionContext.OperationContext.CancellationToken);
                var profinetResponse = new ProfinetResponse(numOfDevicesResponse);

                if (!profinetResponse.Success)
                {
                    _logger.Error(() => "ScanChannelAsync: Getting number of devices failed", profinetResponse.Exception);
					throw new GatewayFimletException(GatewayFimletErrorCode.TransferDataFailed, executionContext.Connection.ConnectedChannel, "ScanChannelAsync: Getting number of devices failed", profinetResponse.Exception);
				}

				// The count must arrive as exactly one byte; null ResponseData gives a null
				// length, which also fails this check.
				int? responseDataLength = profinetResponse.ResponseData?.Length;
				if (responseDataLength != 1)
				{
					// A null length is reported as -1 so the message always shows a number.
					var responseDataLengthHack = responseDataLength ?? -1;
					_logger.Error(() => "ScanChannelAsync: Getting number of devices failed. Wrong data length: " + responseDataLengthHack);
					throw new GatewayFimletException(GatewayFimletErrorCode.TransferDataFailed, executionContext.Connection.ConnectedChannel, "ScanChannelAsync: Getting number of devices failed. Wrong data length: " + responseDataLengthHack, null);
				}

				// The count is one unsigned byte, so the range is 0 to 255.
				byte numOfDevices = profinetResponse.ResponseData[0];

                if (numOfDevices > 0)
                {
                    // This is the fallback name used when the name read below fails. Example:
                    // channel 2 keeps "S2".
                    string channelName = $"S{channel}";

                    var request = ProfinetProtocol.CreateSendDataElement(
                        ProfinetProtocol.ProfinetOperationType.READ,
                        fapAddress.Api,
                        fapAddress.Slot,
                        fapAddress.SubSlot,
                        PNFapIndexChannelName);

                    var responseElement = await executionContext.TransferAsync(request, executionContext.OperationContext.CancellationToken);
                    profinetResponse = new ProfinetResponse(responseElement);

                    // Unlike the count read, a failed name read is tolerated and only the default
                    // name is lost.
                    if (profinetResponse.Success)
                    {
                        var profibusFapChannelNameData = new ProfibusFapChannelNameData(profinetResponse.ResponseData);
                        channelName = profibusFapChannelNameData.Name;
                    }

                    _logger.Debug(() => $"ScanChannelAsync channel={channel} numOfDevices={numOfDevices} channelName={channelName}");

                    // Records the full address so FapLocation.FromXElement can rebuild it, and
                    // records the name that ChannelNameFactory uses as the node name.
                    return new XElement(
                        ProfibusPaChannelIdentifier,
                        new XAttribute(FapApiAttributeName, fapAddress.Api),
                        new XAttribute(FapSlotAttributeName, fapAddress.Slot),
                        new XAttribute(FapSubSlotAttributeName, fapAddress.SubSlot),
                        new XAttribute(ChannelAttributeName, channelName));
                }

                _logger.Debug(() => $"ScanChannelAsync channel={channel} numOfDevices=0");
                return null;
            }
        }

        /// <summary>
        /// Address of one scanned channel. Channel is only filled when the address is rebuilt from
        /// a scanned element.
        /// </summary>
        internal class FapLocation
        {
            /// <summary>
            /// Leaves every number at 0 and Channel null.
            /// </summary>
            public FapLocation()
            {
            }

            public FapLocation(ushort api, ushort slot, ushort subSlot, string channel = null)
            {
                this.Api = api;
                this.Slot = slot;
                this.SubSlot = subSlot;
                this.Channel = channel;
            }

            public ushort Api { get; private set; }

            public ushort Slot { get; private set; }

            public ushort SubSlot { get; private set; }

            public string Channel { get; private set; }

            /// <summary>
            /// Returns null unless all three address attributes parse as ushort, while channel is
            /// optional. Example: fapApi="17920" fapSlot="0" fapSubSlot="1" channel="S1" gives
            /// (17920, 0, 1, "S1"). A value such as "70000" fails to parse and yields null.
            /// </summary>
            public static FapLocation FromXElement(XElement scannedNodeElement)
            {
                XAttribute apiAttribute = scannedNodeElement.Attribute(FapApiAttributeName);
                XAttribute slotAttribute = scannedNodeElement.Attribute(FapSlotAttributeName);
                XAttribute subSlotAttribute = scannedNodeElement.Attribute(FapSubSlotAttributeName);

                ushort api;
                if (ushort.TryParse(apiAttribute?.Value, out api))
                {
                    ushort slot;
                    if (ushort.TryParse(slotAttribute?.Value, out slot))
                    {
                        ushort subSlot;
                        if (ushort.TryParse(subSlotAttribute?.Value, out subSlot))
                        {
                            return new FapLocation(
                                api,
                                slot,
                                subSlot,
                                scannedNodeElement.Attribute(ChannelAttributeName)?.Value);
                        }
                    }
                }

                return null;
            }
        }
    }
}
