/*
 * Discovers PROFIBUS devices behind one PA channel of an APL switch. The factory creates a
 * ProfibusScanner per channel node. ScanAsync reads the channel's FAP location from its scanned
 * element, connects through the parent gateway node, runs discovery inside one execution context
 * and then disconnects. It then reports Completed with one connection-point element per device.
 * Discovery first reads the fieldbus discovery record to get each device's address and ident, then
 * reads that device's ReadIam record for manufacturer id, order id and serial number. A failed
 * discovery read aborts the scan, while a failed or unusable ReadIam read only leaves that
 * device's fields at their defaults.
 */
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using AplSwitchesFimlet.Helper;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace AplSwitchesFimlet
{
    internal class ProfibusScannerFactory : IChannelNodeScannerFactory
    {
        public IScanner Create(ChannelNode owner, GatewayNodeContext context)
        {
            return new ProfibusScanner(owner, context);
        }

        internal class ProfibusScanner : IScanner
        {
            private readonly ChannelNode _ownerChannel;
            private readonly GatewayNodeContext _context;
            private readonly DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.ILogger _logger;

            /// <summary>
            /// Base index of the per-device ReadIam record; the device address is added to it, so
            /// address 5 is read at index 0x2205.
            /// </summary>
            private const ushort PNFapIndexReadIam = 0x2200;
            private const ushort PNFapIndexFieldbusDiscovery = 0xB001;


            public ProfibusScanner(ChannelNode owner, GatewayNodeContext context)
            {
                _ownerChannel = owner;
                _context = context;
                _logger = context.FimletContext.Logger.CreateSubLogger("ProfibusScanner");
            }
            
            public async System.Threading.Tasks.Task ScanAsync(IFimOperationContext operationContext, ScanNotification scanNotification)
            {
                // A null FAP location skips the connection entirely, and the scan completes with
                // an empty list.
                ChannelScannerFactory.FapLocation fap = ChannelScannerFactory.FapLocation.FromXElement(_ownerChannel.ScannedNodeElement);
                List<XElement> profibusConnectionPoints = new List<XElement>();
                if(null != fap)
                {
                    // The parent must implement INodeWithMultipleParents; otherwise the cast
                    // throws InvalidCastException before any connection is made.
                    IConnection profinetConnection = await ((INodeWithMultipleParents)_ownerChannel.ParentGatewayNode).ConnectAsync(operationContext);
                    try
                    {
                        // Results land in the outer list from inside the callback, so they are
                        // read only after ExecuteAsync has been awaited.
                        await profinetConnection.ExecuteAsync(operationContext, async (executionContext) =>
                        {
                            profibusConnectionPoints.AddRange(await ScanForProfibusDevicesAsync(executionContext, fap));
                        });
                    }
                    finally
                    {
                        // Runs on success and on failure. If discovery threw, the exception still
                        // propagates after the disconnect, and scanNotification is not invoked.
                        await profinetConnection.DisconnectAsync(operationContext);
                    }
                }

                if (profibusConnectionPoints.Count == 0)
                {
                    await System.Threading.Tasks.Task.Delay(1);
                }

                await scanNotification.Invoke(ScanState.Completed, profibusConnectionPoints);
            }

            private async System.Threading.Tasks.Task<List<XElement>> ScanForProfibusDevicesAsync(IExecutionContext executionContext, ChannelScannerFactory.FapLocation fap)
            {
                // Read FieldbusDiscovery
                var fieldbusDiscoveryRequest = ProfinetProtocol.CreateSendDataElement(ProfinetProtocol.ProfinetOperationType.READ, fap.Api, fap.Slot, fap.SubSlot, PNFapIndexFieldbusDiscovery, null);
                _logger.Debug( () => "ScanForProfibusDevicesAsync: Channel=" + fap.Channel + " FieldbusDiscovery=" + fieldbusDiscoveryRequest?.ToString());
                var raw = await executionContext.TransferAsync(fieldbusDiscoveryRequest, executionContext.OperationContext.CancellationToken);
                var profinetResponse = new ProfinetResponse(raw);
                // Unlike the per-device reads below, a failed discovery read throws, so no devices
                // are reported for this channel.
                if (!profinetResponse.Success)
                {
                    _logger.Error(() => "ScanForProfibusDevicesAsync: FieldbusDiscover call failed", profinetResponse.Exception);
                    throw new GatewayFimletException(GatewayFimletErrorCode.RemoteAccessFailed, executionContext.Connection.ConnectedChannel, "ScanForProfibusDevicesAsync: FieldbusDiscover call failed", profinetResponse.Exception);
                }

                var profibusConnectionPointsData = new ProfibusDiscoveryData(profinetResponse.ResponseData);
                List<XElement> connectionPointElements = new List<XElement>();
                foreach( var discoveredDevice in profibusConnectionPointsData.DiscoveredDevices)
                {
                    var deviceAddress = discoveredDevice.Key;
                    var deviceIdent = discoveredDevice.Value;

                    // These defaults stay in place whenever any ReadIam step fails, so the device
                    // is still added with manufacturer id 0 and empty strings.
                    ushort manufacturerId = 0;
                    string orderId = "";
                    string serialNumber = "";

                    // ReadIam data
                    var readIamRequest = ProfinetProtocol.CreateSendDataElement(ProfinetProtocol.ProfinetOperationType.READ, fap.Api, fap.Slot, fap.SubSlot, (ushort)(PNFapIndexReadIam + deviceAddress), null);
                    _logger.Debug(() => "ReadIamDataAsync " + readIamRequest?.ToString());
                    var rawReadIamResponse = await executionContext.TransferAsync(readIamRequest, executionContext.OperationContext.CancellationToken);
                    var readIamResponse = new ProfinetResponse(rawReadIamResponse);

                    if (!readIamResponse.Success)
                    {
                        _logger.Error(() => "ScanForProfibusDevicesAsync: ReadIam call failed", readIamResponse.Exception);
                    }
                    else if(readIamResponse.ResponseData.Length < 388)
                    {
                        _logger.Error(() => $"ScanForProfibusDevicesAsync: ReadIam: Received response is too short to be valid! Expected>=12; Received={readIamResponse.ResponseData.Length}");
                    }
                    else
                    {
                        // Only responses of at least 388 bytes reach this point, and they are read
                        // big-endian. Layout read here: byte 0 is the major version, bytes 1-3 are
                        // skipped, byte 4 is the slave location, byte 5 is the address and bytes
                        // 6-51 are skipped. Byte 52 is the fieldbus id and byte 53 the bus
                        // profile; from byte 54 come the manufacturer id, order id and serial
                        // number.
                        var reader = new EndianBinaryReader(readIamResponse.ResponseData, Endianness.BigEndian);
                        var major = reader.ReadByte();
                        if(major != 0x01)
                        {
                            _logger.Error(() => $"ScanForProfibusDevicesAsync: ReadIam: Invalid PNIO major version returned! Expected=1; Received={major}");
                        }
                        else
                        {
                            reader.ReadBytes(3); // minor(1 byte) + rev(2 bytes)
                            var dpSlaveLocation = reader.ReadByte();
                            var returnedAddress = reader.ReadByte();
                            // A record whose address differs from the requested one is ignored,
                            // and the defaults are kept.
                            if (returnedAddress != deviceAddress)
                            {
                                _logger.Error(() => $"ScanForProfibusDevicesAsync: ReadIam: Wrong address received! Expected={deviceAddress}; Received={returnedAddress}");
                            }
                            else
                            {
                                reader.ReadBytes(6); // identnumber of read device(4 bytes)+ident number setpoint(2 bytes)
                                reader.ReadBytes(40); // diagnosis(40 bytes)
                                var localFieldbusId = reader.ReadByte();
                                var localFieldbusBusProfile = reader.ReadByte();
                                // The identity fields are read only for this combination of
                                // fieldbus id and bus profile; any other combination leaves the
                                // defaults.
                                if(localFieldbusId == 0x00 && localFieldbusBusProfile == 0x36)
                                {
                                    // Read big-endian, so bytes 01 2C give 300. The order id and
                                    // serial number follow, with lengths taken from
                                    // ProfibusProtocol.
                                    manufacturerId = reader.ReadUInt16();
                                    orderId = ProfibusFapChannelNameData.TransformDeviceString(reader.ReadBytes(ProfibusProtocol.ImLengthOrderId));
                                    serialNumber = ProfibusFapChannelNameData.TransformDeviceString(reader.ReadBytes(ProfibusProtocol.ImLengthSerialNumber));
                                }
                            }
                        }
                    }

                    _logger.Debug(() => $"ScanForProfibusDevicesAsync: Channel={fap.Channel} Address={deviceAddress} Ident={deviceIdent} ManufacturerId={manufacturerId} OrderId={orderId}");

                    // Every discovered address produces exactly one element, whether or not its
                    // ReadIam data was usable.
                    connectionPointElements.Add(ProfibusProtocol.CreateConnectionPointElement(deviceAddress, deviceIdent, manufacturerId, orderId ?? "", serialNumber ?? ""));
                }

                return connectionPointElements;
            }
        }
    }
}
