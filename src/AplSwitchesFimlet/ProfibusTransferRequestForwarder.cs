/*
 * Forwards a batch of PROFIBUS request elements for one device through the parent PROFINET
 * connection. ForwardTransferRequestAsync resolves the channel's FAP location and the device's
 * byte address once, then hands each request to HandleRequestAsync in turn. HandleRequestAsync
 * turns a request into an FB_Call_Profibus read or write and runs it via FB_Call_Helper in an
 * execution context on the parent connection. It then checks the status and error codes and turns
 * the reply into a receive-data element. Responses come back in request order. Any failure throws
 * GatewayFimletException with FieldbusConnectionLost, and the remaining requests are not sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;
using AplSwitchesFimlet.Helper;

namespace AplSwitchesFimlet
{
    class ProfibusTransferRequestForwarder : ITransferRequestForwarder
    {
        public async Task<IEnumerable<XElement>> ForwardTransferRequestAsync(IFimOperationContext operationContext, GenericConnection connection, IConnection parentConnection, XElement connectionStateElement, IEnumerable<XElement> requests, ILogger logger)
        {
            // The device address comes from the connection's own scanned node, while the FAP
            // location comes from the channel it is connected to.
            XAttribute addressAttr = connection.ScannedNodeElement.Attribute(ProfibusProtocol.AddressAttributeName);
            ChannelScannerFactory.FapLocation fap = ChannelScannerFactory.FapLocation.FromXElement(connection.ConnectedChannel.ScannedNodeElement);
            
            // Both must resolve before anything is sent. A missing attribute, a non-numeric value
            // or a value outside 0-255 fails TryParse: '300' fails, while '12' gives 12.
            if ((null == fap) || (false == byte.TryParse(addressAttr?.Value, out byte address)))
            {
                logger.Error(() => $"{nameof(ProfibusTransferRequestForwarder)} > Unable to resolve communication params! channel='{fap?.Channel}' address='{addressAttr?.Value}'");
                throw new GatewayFimletException(GatewayFimletErrorCode.FieldbusConnectionLost, connection.ConnectedChannel, "Unable to resolve communication params!", null);
            }

            // The requests sequence is enumerated here for the count and again by the loop, so a
            // lazily built sequence is evaluated twice.
            logger.Debug( () => $"{nameof(ProfibusTransferRequestForwarder)} > ForwardTransferRequestAsync > Channel={fap.Channel} > started, Requests={requests.Count()}");
            
            List<XElement> results = new List<XElement>();
            // Requests are awaited one at a time, so at most one request of this batch is in
            // flight and the results keep the request order.
            foreach (var request in requests)
            {
                var response = await HandleRequestAsync(request, fap, address, parentConnection, operationContext, connection.ConnectedChannel, logger);
                results.Add(response);
            }

            logger.Debug( () => $"{nameof(ProfibusTransferRequestForwarder)} > ForwardTransferRequestAsync > Channel={fap.Channel} > completed");
            return results;
        }

        /// <summary>
        /// lockObj receives the connected channel and is passed straight to ExecutionContextWrapper
        /// together with the parent connection.
        /// </summary>
        private async Task<XElement> HandleRequestAsync(XElement request, ChannelScannerFactory.FapLocation fap, byte address, IConnection connection, IFimOperationContext operationContext, object lockObj, ILogger logger)
        {
            logger.Debug( () => $"{nameof(ProfibusTransferRequestForwarder)} > HandleRequestAsync > Channel={fap.Channel} > started > {request}");

            ProfibusProtocol.OperationType operationType;
            ushort slot;
            ushort index;
            byte[] fapValue;
            // Parses the operation type, slot, index and value out of the request. Only WRITE is
            // handled as a write; every other operation type is sent as a read.
            ProfibusProtocol.ParseSendDataElement(request, out operationType, out slot, out index, out fapValue);
            
            FB_Call_Profibus request_PB;
            if (operationType == ProfibusProtocol.OperationType.WRITE)
            {
                // Slot and index are cut to a byte; a value above 255 keeps only its low 8 bits.
                request_PB = FB_Call_Profibus.CreateWriteRequest(address, (byte)slot, (byte)index, fapValue);
            }
            else
            {
                // Reads ignore the parsed fapValue and pass a fixed 240 as the last argument.
                request_PB = FB_Call_Profibus.CreateReadRequest(address, (byte)slot, (byte)index, 240);
            }
            
            FB_Call fbCallResponse = null;
            // fbCallResponse is set inside the callback. If the callback never assigns it, it
            // stays null and the check below throws.
            await ExecutionContextWrapper.ExecuteAsync(operationContext, lockObj, connection, async (executionContext) =>
            {
                fbCallResponse = await FB_Call_Helper.PerformFbCallAsync(executionContext, fap, request_PB, logger);
            });

            if(null == fbCallResponse)
            {
                logger.Error( () => $"{nameof(ProfibusTransferRequestForwarder)} > HandleRequestAsync > Channel={fap.Channel} > No response from device");
                throw new GatewayFimletException(GatewayFimletErrorCode.FieldbusConnectionLost, connection.ConnectedChannel, "No response from device", null);
            }

            // Status Error with code 0x8056 or 0x8057 is let through so the PROFIBUS error bytes
            // can still be parsed and returned; every other non-Done status throws.
            if(FB_Call.FB_Call_Status.Done != fbCallResponse.Status)
            {
                if (FB_Call.FB_Call_Status.Error != fbCallResponse.Status)
                {
                    logger.Error( () => $"{nameof(ProfibusTransferRequestForwarder)} > HandleRequestAsync > Channel={fap.Channel} > Unexpected FBCall status received!: {fbCallResponse.ControlOrStatusRaw.ToString()}");
                    throw new GatewayFimletException(GatewayFimletErrorCode.FieldbusConnectionLost, connection.ConnectedChannel, "Unexpected FBCall status received!", null);
                }
                if (fbCallResponse.ErrorCode == (ushort)FB_Call.FB_Call_ErrorCode.NoPaDevice)
                {
                    logger.Error( () => $"{nameof(ProfibusTransferRequestForwarder)} > HandleRequestAsync > Channel={fap.Channel} > No response from Profibus device (FBCall Ind)");
                    throw new GatewayFimletException(GatewayFimletErrorCode.FieldbusConnectionLost, connection.ConnectedChannel, "No response from Profibus device (FBCall Ind)", null);
                }
                if ((fbCallResponse.ErrorCode != (ushort)FB_Call.FB_Call_ErrorCode.FieldbusReadError) &&
                    (fbCallResponse.ErrorCode != (ushort)FB_Call.FB_Call_ErrorCode.FieldbusWriteError))
                {
                    logger.Error( () => $"{nameof(ProfibusTransferRequestForwarder)} > HandleRequestAsync > Channel={fap.Channel} > Unkown FBCall error code received!: {fbCallResponse.ErrorCode.ToString()}");
                    throw new GatewayFimletException(GatewayFimletErrorCode.FieldbusConnectionLost, connection.ConnectedChannel, "Unkown FBCall error code received!", null);
                }
            }

            FB_Call_Profibus response_PB;
            try
            {
                // Parsing failures of any kind are wrapped in a GatewayFimletException that keeps
                // the original exception as its inner exception.
                response_PB = new FB_Call_Profibus(fbCallResponse);
            }
            catch (Exception ex)
            {
                logger.Error(() => $"{nameof(ProfibusTransferRequestForwarder)} > HandleRequestAsync > Channel={fap.Channel} > Exception during parsing of FB_Call_Profibus response!", ex);
                throw new GatewayFimletException(GatewayFimletErrorCode.FieldbusConnectionLost, connection.ConnectedChannel, "Exception during parsing of FB_Call_Profibus response!", ex);
            }

            // Only this one error triple throws. Every other combination, including non-zero error
            // bytes from the error statuses let through above, is returned to the caller.
            if((0x80 == response_PB.ErrorDecode) && (0xC3 == response_PB.ErrorCode1) && (0x00 == response_PB.ErrorCode2))
            {
                logger.Error( () => $"{nameof(ProfibusTransferRequestForwarder)} > HandleRequestAsync > Channel={fap.Channel} > No response from Profibus device (ResourceUnavailable)");
                throw new GatewayFimletException(GatewayFimletErrorCode.FieldbusConnectionLost, connection.ConnectedChannel, "No response from Profibus device (ResourceUnavailable)", null);
            }

            // The three error bytes are appended in the order ErrorDecode, ErrorCode1, ErrorCode2,
            // also for Done responses.
            var result = ProfibusProtocol.CreateReceiveDataElement(response_PB.Data, new[] { response_PB.ErrorDecode, response_PB.ErrorCode1, response_PB.ErrorCode2 });
            
            logger.Debug( () => $"{nameof(ProfibusTransferRequestForwarder)} > HandleRequestAsync > Channel={fap.Channel} > completed");
            return result;
        }
    }
}
