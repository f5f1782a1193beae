/*
 * Converts PROFINET connection points and acyclic read/write records to and from XML elements,
 * pairing each Create method with a Parse method that first validates the element name. Vendor and
 * device ids are written as "0x"-prefixed hex and read back through ParseHex4Digit. Request
 * payloads stay as hex-binary strings, and only reply data and response codes are converted to
 * bytes through InternalHexBinaryConverter. The read and write shortcuts all delegate to
 * CreateSendDataElement and fill in API 0 when none is given.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Globalization;
using System.Diagnostics;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers
{
    internal static class ProfinetProtocol
    {
        /// <summary>
        /// Only the network, connection point, identification and address element names are in this
        /// namespace; sendData, receiveData and all attribute names are unqualified.
        /// </summary>
        public static readonly XNamespace Namespace = "http://PI/FDI/2012/PROFILE/PROFINET";
        public static readonly XName NetworkElementName = Namespace + "Network";
        public static readonly XName ConnectionPointElementName = Namespace + "ConnectionPoint";
        public static readonly XName IdentificationElementName = Namespace + "Identification";
        public static readonly XName AddressElementName = Namespace + "Address";
        public static readonly XName VendorIdAttributeName = "VendorID";
        public static readonly XName DeviceIdAttributeName = "DeviceID";
        public static readonly XName MacAddressAttributeName = "MAC";
        public static readonly XName PositionAttributeName = "Position";
        public static readonly XName InstanceAttributeName = "InstanceName";
        public static readonly XName Ipv4AddressAttributeName = "IPv4";
        public static readonly XName DNSNameAttributeName = "DNSName";
        public static readonly XName SubnetMaskAttributeName = "Subnetmask";
        public static readonly XName GateWayAttributeName = "Gateway";
        public static readonly XName SendDataElementName = "sendData";
        private static readonly XName ReceiveDataElementName = "receiveData";
        public static readonly XName OperationAttributeName = "OPERATION";
        public static readonly XName SlotAttributeName = "SLOT";
        public static readonly XName SubSlotAttributeName = "SUBSLOT";
        public static readonly XName IndexAttributeName = "INDEX";
        public static readonly XName ApiAttributeName = "API";
        public static readonly XName RequestAttributeName = "REQUEST";
        private static readonly XName ReplyAttributeName = "REPLY";
        private static readonly XName ResponseCodesAttributeName = "RESPONSE_CODES";
        /// <summary>
        /// Written to OPERATION by the enum's name and read back with Enum.Parse.
        /// </summary>
        internal enum ProfinetOperationType : byte { READ = 0, WRITE }

        public const string SimplifiedName = "profinet";
        public const string CommunicationProfile = "profinet_io";

        #region XML serialization

        /// <summary>
        /// Position is required. Ids are formatted as lowercase hex without padding, so vendorId 42
        /// becomes "0x2a", the form ParseHex4Digit accepts. name must be non-null because
        /// XAttribute rejects null. No MAC or IP attributes are written, so parsing this element
        /// yields empty strings for them, and InstanceName is not read back.
        /// </summary>
        internal static XElement CreateConnectionPointElement(ushort vendorId, ushort deviceId, string position, string name)
        {
            if (string.IsNullOrEmpty(position))
                throw new ArgumentNullException("position");

            var connectionPoint = new XElement(ConnectionPointElementName,
                new XElement(IdentificationElementName,
                    new XAttribute(VendorIdAttributeName, string.Format(CultureInfo.InvariantCulture, "0x{0:x}", vendorId)),
                    new XAttribute(DeviceIdAttributeName, string.Format(CultureInfo.InvariantCulture, "0x{0:x}", deviceId))
                        
                ),
                new XAttribute(PositionAttributeName, position),
                new XAttribute(InstanceAttributeName, name)
            );
            return connectionPoint;
        }

        internal static ProfinetConnectionPoint ParseConnectionPointElement(XElement connectionPointElement)
        {
            if (connectionPointElement.Name != ConnectionPointElementName)
                throw new ArgumentException("Expected element named " + ConnectionPointElementName + " received " + connectionPointElement.Name);

            var identElement = connectionPointElement.Element(IdentificationElementName);
            if (identElement == null)
                throw new ArgumentException("Missing child element named " + IdentificationElementName);

            var vendorIdAttribute = identElement.Attribute(VendorIdAttributeName);
            string venId = (string)vendorIdAttribute;
            // VendorID and DeviceID are mandatory. A missing attribute gives null text, and
            // text.StartsWith then throws NullReferenceException.
            var vendorId = ParseHex4Digit(venId);

            var deviceIdAttribute = identElement.Attribute(DeviceIdAttributeName);
            string devId = (string)deviceIdAttribute; // this is a cast !!
            var deviceId = ParseHex4Digit(devId);

            // Network settings sit on the connection point element, not under Identification. Each
            // missing one becomes empty text, whereas a missing Position stays null.
            var macAddress = connectionPointElement.Attribute(MacAddressAttributeName)?.Value ?? string.Empty;
            var position = (string)connectionPointElement.Attribute(PositionAttributeName);

            var ip4AddressAttribute = connectionPointElement.Attribute(Ipv4AddressAttributeName);
            var ipv4Address = ip4AddressAttribute != null ? (string) ip4AddressAttribute : string.Empty;
            var dnsAddressAttribute = connectionPointElement.Attribute(DNSNameAttributeName);
            var dnsName = dnsAddressAttribute != null ? (string)dnsAddressAttribute : string.Empty;
            var submaskAttribute = connectionPointElement.Attribute(SubnetMaskAttributeName);
            var subnetMask = submaskAttribute != null ? (string)submaskAttribute : string.Empty;
            var gatewayAttribute = connectionPointElement.Attribute(GateWayAttributeName);
            var gateway = gatewayAttribute != null ? (string)gatewayAttribute : string.Empty;

            return new ProfinetConnectionPoint(macAddress, vendorId, deviceId, ipv4Address, subnetMask, gateway, dnsName, position);
        }

        /// <summary>
        /// Requires a "0x" or "0X" prefix followed by hex digits whose value fits a ushort. "0x1A"
        /// gives 26, while "1A", "0x" and "0x12345" (too large) all throw ArgumentException.
        /// </summary>
        private static ushort ParseHex4Digit(string text)
        {
            ushort result;
            if (!text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                || !ushort.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result))
            {
                throw new ArgumentException("Expected text startiwing with '0x' followed by 1-4 hexadecimal digits");
            }
            return result;
        }

        /// <param name="operation"></param>
        /// <param name="api"></param>
        /// <param name="slot"></param>
        /// <param name="subslot"></param>
        /// <param name="index"></param>
        /// <param name="hexBinaryRequestData">
        /// Must contain at least an empty string in case of operation=READ.
        /// Must contain a hexbinary string of up to 255 bytes in case of operation=WRITE.
        /// </param>
        internal static XElement CreateSendDataElement(ProfinetOperationType operation, ushort api, ushort slot, ushort subslot, ushort index,
            string hexBinaryRequestData = null)
        {
            // READ must carry no data; null or empty passes, and null is written as an empty
            // REQUEST attribute.
            if (operation == ProfinetOperationType.READ && !string.IsNullOrEmpty(hexBinaryRequestData))
                throw new ArgumentException("Argument hexBinaryRequestData must be empty for READ requests");

            // Rejects values cast into the enum from other bytes, such as
            // (ProfinetOperationType)2.
            if (operation != ProfinetOperationType.READ && operation != ProfinetOperationType.WRITE)
                throw new ArgumentException("Argument operation must be READ or WRITE");

            // The enum is written by its name, "READ" or "WRITE", and the numbers are written in
            // decimal, which is what ParseSendDataElement expects.
            return new XElement(SendDataElementName,
                new XAttribute(OperationAttributeName, operation),
                new XAttribute(SlotAttributeName, slot),
                new XAttribute(SubSlotAttributeName, subslot),
                new XAttribute(IndexAttributeName, index),
                new XAttribute(ApiAttributeName, api),
                new XAttribute(RequestAttributeName, hexBinaryRequestData ?? string.Empty));
        }

        /// <summary>
        /// Read shortcut: the null data ends up as an empty REQUEST attribute.
        /// </summary>
        internal static XElement CreateSendReadDataElement(ushort api, ushort slot, ushort subslot, ushort index)
        {
            return CreateSendDataElement(ProfinetOperationType.READ, api, slot, subslot, index, null);
        }

        internal static XElement CreateSendReadDataElement(ushort slot, ushort subslot, ushort index)
        {
            // Same as the overload above, with api fixed at 0.
            return CreateSendDataElement(ProfinetOperationType.READ, 0, slot, subslot, index, null);
        }

        internal static XElement CreateSendWriteDataElement(ushort api, ushort slot, ushort subslot, ushort index,
            string requestData)
        {
            return CreateSendDataElement(ProfinetOperationType.WRITE, api, slot, subslot, index, requestData);
        }

        internal static XElement CreateSendWriteDataElement(ushort slot, ushort subslot, ushort index,
            string requestData)
        {
            // Write shortcut with api fixed at 0; requestData is passed through as hex-binary
            // text.
            return CreateSendDataElement(ProfinetOperationType.WRITE, 0, slot, subslot, index, requestData);
        }


        internal static void ParseSendDataElement(XElement sendDataElement, out ProfinetOperationType operation,
            out ushort slot, out ushort subslot, out ushort index, out ushort api, out string hexBinaryRequestData)
        {
            if (sendDataElement.Name != SendDataElementName)
                throw new ArgumentException("Expected element name " + SendDataElementName + " received " + sendDataElement.Name);

            var slotAttribute = sendDataElement.Attribute(SlotAttributeName);
            // Slot, subslot, index and API must all be present decimal values; a missing one casts
            // to null and ushort.Parse throws ArgumentNullException.
            slot = ushort.Parse((string)slotAttribute, CultureInfo.InvariantCulture);

            var subslotAttribute = sendDataElement.Attribute(SubSlotAttributeName);
            subslot = ushort.Parse((string)subslotAttribute, CultureInfo.InvariantCulture);

            var indexAttribute = sendDataElement.Attribute(IndexAttributeName);
            index = ushort.Parse((string)indexAttribute, CultureInfo.InvariantCulture);

            var apiAttribute = sendDataElement.Attribute(ApiAttributeName);
            api = ushort.Parse((string)apiAttribute, CultureInfo.InvariantCulture);

            var operationAttribute = sendDataElement.Attribute(OperationAttributeName);
            // The parse is case-sensitive, and numeric text such as "1" also parses, to WRITE.
            operation = (ProfinetOperationType)Enum.Parse(typeof(ProfinetOperationType), (string)operationAttribute);

            var requestAttribute = sendDataElement.Attribute(RequestAttributeName);
            // The request stays as hex-binary text, empty when absent, and is not decoded to bytes
            // here.
            hexBinaryRequestData = requestAttribute == null ? string.Empty : (string)requestAttribute;
        }

        /// <summary>
        /// Counterpart of both CreateReceiveDataElement overloads; a missing REPLY or
        /// RESPONSE_CODES hands null text to the converter.
        /// </summary>
        internal static void ParseReceiveDataElement(XElement receiveDataElement, out byte[] replyData, out byte[] responseCodes)
        {
            if (receiveDataElement.Name != ReceiveDataElementName)
                throw new ArgumentException("Expected element name " + ReceiveDataElementName + " received " +
                                            receiveDataElement.Name);

            var replyAttribute = receiveDataElement.Attribute(ReplyAttributeName);
            var replyText = (string)replyAttribute;
            replyData = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(replyText);

            var codesAttribute = receiveDataElement.Attribute(ResponseCodesAttributeName);
            var codesText = (string)codesAttribute;
            responseCodes = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(codesText);
        }

        /// <summary>
        /// For callers that already hold hex-binary text. Both strings must be non-null because
        /// XAttribute rejects null, and they are not checked as hex here.
        /// </summary>
        internal static XElement CreateReceiveDataElement(string hexBinaryReplyData, string hexBinaryResponseCodes)
        {
            return new XElement(ReceiveDataElementName,
                new XAttribute(ReplyAttributeName, hexBinaryReplyData),
                new XAttribute(ResponseCodesAttributeName, hexBinaryResponseCodes));
        }

        /// <summary>
        /// Converts both arrays with InternalHexBinaryConverter, giving the same attributes as the
        /// string overload.
        /// </summary>
        internal static XElement CreateReceiveDataElement(byte[] replyData, byte[] responseCodes)
        {
            var replyText = InternalHexBinaryConverter.ConvertBytesToHexBinary(replyData);
            var codesText = InternalHexBinaryConverter.ConvertBytesToHexBinary(responseCodes);
            return new XElement(ReceiveDataElementName,
                new XAttribute(ReplyAttributeName, replyText),
                new XAttribute(ResponseCodesAttributeName, codesText));
        }

        #endregion

        #region things..
        /// <summary>
        /// Interface settings in typed form: the station name with its length octet, the MAC as raw
        /// octets, and the IPv4 settings as IPAddress values.
        /// </summary>
        internal struct PDInterfaceDataReal
        {
            internal Byte LengthOwnStationName;
            internal String OwnStationName;
            internal Byte[] MacAddress;
            internal IPAddress IPAddress;
            internal IPAddress Netmask;
            internal IPAddress Gateway;
        }
        #endregion

        /// <summary>
        /// Get a unisigned 16 bit integer from a byte array.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static ushort BytesToUnsigned16(byte[] bytes, int offset = 0)
        {
            // A debug-only check; release builds fail on the indexer instead.
            Debug.Assert(bytes.Length >= 2 + offset);
            // Big-endian read, as in the PROFIBUS helper: {0x01, 0x02} at offset 0 gives 0x0102 =
            // 258.
            return (ushort)(bytes[offset + 0] << 8 | bytes[offset + 1]);
        }
    }

}
