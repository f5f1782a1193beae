/*
 * Builds and parses HART-profile XML. A connection point is an Identification child plus one of
 * three address forms (TP, IP, TDMA); sendData and receiveData elements carry a command number and
 * hex-encoded request or reply bytes. Every create method writes all identification attributes and
 * one address branch. ParseTpTypeConnectionPointElement reads back only the TP branch: it checks
 * the tree step by step and throws ArgumentException naming the first missing piece. Payload bytes
 * pass through InternalHexBinaryConverter, so a byte array given to CreateSendDataElement comes
 * back identical from ParseSendDataElement. ComputeNumberFromBytes folds a byte sequence into one
 * unsigned number, first byte most significant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers
{
    internal static class HartProtocol
    {
        #region Public constants
        /// <summary>
        /// Qualifies every element name below; attribute names are plain and have no namespace.
        /// </summary>
        public static readonly XNamespace Namespace = "http://HCF/2012/FDI/PROFILE/HART";
        public static readonly XName NetworkElementName = Namespace + "Network";
        public static readonly XName ConnectionPointElementName = Namespace + "ConnectionPoint";
        public static readonly XName IdentificationElementName = Namespace + "Identification";
        public static readonly XName AddressElementName = Namespace + "Address";
        public static readonly XName AddressTpElementName = Namespace + "AddressTP";
        public static readonly XName AddressIpElementName = Namespace + "AddressIP";
        public static readonly XName AddressTdmaElementName = Namespace + "AddressTDMA";
        public static readonly XName ManufacturerIdAttributeName = "MANUFACTURER_ID";
        public static readonly XName DeviceTypeAttributeName = "DEVICE_TYPE";
        public static readonly XName UniversalRevisionAttributeName = "UNIVERSAL_REVISION";
        public static readonly XName DeviceRevisionAttributeName = "DEVICE_REVISION";
        public static readonly XName SerialNumberAttributeName = "SERIAL_NUMBER";
        public static readonly XName HardwareRevisionAttributeName = "HARDWARE_REVISION";
        public static readonly XName SoftwareRevisionAttributeName = "SOFTWARE_REVISION";
        public static readonly XName RevisionCounterAttributeName = "REV_COUNTER";
        public static readonly XName TagAttributeName = "TAG";
        public static readonly XName SendDataElementName = Namespace + "sendData";
        public static readonly XName ReceiveDataElementName = Namespace + "receiveData";
        public static readonly XName CommandAttributeName = "COMMAND";
        public static readonly XName RequestAttributeName = "REQUEST";
        public static readonly XName ReplyAttributeName = "REPLY";
        public static readonly XName DeviceAddressElementName = Namespace + "DevAddr";
        public static readonly XName DevicePollingAddressElementName = Namespace + "DevPollAddr";
        public static readonly XName Ipv4AddressElementName = Namespace + "IPv4Address";
        public static readonly XName Ipv6AddressElementName = Namespace + "IPv6Address";
        public static readonly XName IpPortElementName = Namespace + "IPPort";
        public static readonly XName NetworkIdElementName = Namespace + "NetworkID";
        /// <summary>
        /// Single-bit masks, bit 7 (0x80) and bit 6 (0x40), meant to be tested or set with bitwise
        /// AND/OR on a byte.
        /// </summary>
        public const byte PrimaryMasterBit = 128;
        public const byte BurstModeBit = 64;
        public const string SimplifiedName = "hart";
        public const string CommunicationProfileFsk = "hart_fsk";
        public const string CommunicationProfileIp = "hart_ip";
        public const string CommunicationProfileIr = "hart_ir";
        public const string CommunicationProfilePsk = "hart_psk";
        public const string CommunicationProfileRs485 = "hart_rs485";
        public const string CommunicationProfileWirelesshart = "hart_wirelesshart";
        #endregion

        /// <summary>
        /// Writes the TP address form: ConnectionPoint, then Address, AddressTP, DevAddr and
        /// DevPollAddr, which is the exact path ParseTpTypeConnectionPointElement walks. The tag
        /// must not be null, because XAttribute rejects a null value, even though the parser
        /// returns null for a missing tag. The revision counter is always written, as 0 by default.
        /// </summary>
        internal static XElement CreateConnectionPointElementWithTpTypeAddress(string deviceAddress, byte devicePollAddress, ushort manufacturerId, ushort deviceType, byte universalRevision, byte deviceRevision, uint serialNumber, byte hardwareRevision, byte softwareRevision, string tag, ushort revisionCounter = 0)
        {
            // All numeric attributes are written as decimal text, which is the form the parser's
            // invariant-culture Parse calls expect.
            var newConnectionPoint = new XElement(ConnectionPointElementName,
                                                  new XElement(IdentificationElementName,
                                                               new XAttribute(ManufacturerIdAttributeName, manufacturerId),
                                                               new XAttribute(DeviceTypeAttributeName, deviceType),
                                                               new XAttribute(UniversalRevisionAttributeName, universalRevision),
                                                               new XAttribute(DeviceRevisionAttributeName, deviceRevision),
                                                               new XAttribute(SerialNumberAttributeName, serialNumber),
                                                               new XAttribute(HardwareRevisionAttributeName, hardwareRevision),
                                                               new XAttribute(SoftwareRevisionAttributeName, softwareRevision),
                                                               new XAttribute(RevisionCounterAttributeName, revisionCounter),
                                                               new XAttribute(TagAttributeName, tag)),
                                                  new XElement(AddressElementName, new XElement(AddressTpElementName,
                                                                                                new XElement(DeviceAddressElementName, deviceAddress),
                                                                                                new XElement(DevicePollingAddressElementName, devicePollAddress))));

            return newConnectionPoint;
        }

        /// <summary>
        /// Writes the IP address form. Exactly one of ipV4Address and ipV6Address must be
        /// non-empty, and an empty string counts as unset.
        /// </summary>
        internal static XElement CreateConnectionPointElementWithIpTypeAddress(
            string deviceAddress,
            string ipV4Address,
            string ipV6Address,
            ushort ipPort,
            ushort manufacturerId,
            ushort deviceType,
            byte universalRevision,
            byte deviceRevision,
            uint serialNumber,
            byte hardwareRevision,
            byte softwareRevision,
            string tag,
            ushort revisionCounter = 0)
        {
            // Rejects the case where both addresses are given before anything is built, so no
            // partial element is ever returned.
            if (!string.IsNullOrEmpty(ipV4Address) && !string.IsNullOrEmpty(ipV6Address))
            {
                throw new ArgumentException("Expected to pass either ipV4Address or ipV6Address");
            }

            string ipAddress;
            XName ipAddressElementName;

            // The chosen address decides the child element name, IPv4Address or IPv6Address, so
            // only one of them ever appears under AddressIP.
            if (!string.IsNullOrEmpty(ipV4Address))
            {
                ipAddress = ipV4Address;
                ipAddressElementName = Ipv4AddressElementName;
            }
            else if (!string.IsNullOrEmpty(ipV6Address))
            {
                ipAddress = ipV6Address;
                ipAddressElementName = Ipv6AddressElementName;
            }
            else
            {
                // Reached when both addresses are null or empty.
                throw new ArgumentException("Either ipV4Address or ipV6Address must be set");
            }

            // The identification part is the same as in the TP and TDMA builders. Only the
            // AddressIP branch differs, and the port is written there as decimal text.
            var newConnectionPoint = new XElement(ConnectionPointElementName,
                                                  new XElement(IdentificationElementName,
                                                               new XAttribute(ManufacturerIdAttributeName, manufacturerId),
                                                               new XAttribute(DeviceTypeAttributeName, deviceType),
                                                               new XAttribute(UniversalRevisionAttributeName, universalRevision),
                                                               new XAttribute(DeviceRevisionAttributeName, deviceRevision),
                                                               new XAttribute(SerialNumberAttributeName, serialNumber),
                                                               new XAttribute(HardwareRevisionAttributeName, hardwareRevision),
                                                               new XAttribute(SoftwareRevisionAttributeName, softwareRevision),
                                                               new XAttribute(RevisionCounterAttributeName, revisionCounter),
                                                               new XAttribute(TagAttributeName, tag)),
                                                  new XElement(AddressElementName, new XElement(AddressIpElementName,
                                                                                                new XElement(DeviceAddressElementName, deviceAddress),
                                                                                                new XElement(ipAddressElementName, ipAddress),
                                                                                                new XElement(IpPortElementName, ipPort))));

            return newConnectionPoint;
        }

        /// <summary>
        /// Writes the TDMA address form, with the network id under AddressTDMA.
        /// ParseTpTypeConnectionPointElement looks only for AddressTP, so it throws a
        /// missing-AddressTP error for an element built here.
        /// </summary>
        internal static XElement CreateConnectionPointElementWithTdmaTypeAddress(string deviceAddress, ushort networkId, ushort manufacturerId, ushort deviceType, byte universalRevision, byte deviceRevision, uint serialNumber, byte hardwareRevision, byte softwareRevision, string tag, ushort revisionCounter = 0)
        {
            var newConnectionPoint = new XElement(ConnectionPointElementName,
                                                  new XElement(IdentificationElementName,
                                                               new XAttribute(ManufacturerIdAttributeName, manufacturerId),
                                                               new XAttribute(DeviceTypeAttributeName, deviceType),
                                                               new XAttribute(UniversalRevisionAttributeName, universalRevision),
                                                               new XAttribute(DeviceRevisionAttributeName, deviceRevision),
                                                               new XAttribute(SerialNumberAttributeName, serialNumber),
                                                               new XAttribute(HardwareRevisionAttributeName, hardwareRevision),
                                                               new XAttribute(SoftwareRevisionAttributeName, softwareRevision),
                                                               new XAttribute(RevisionCounterAttributeName, revisionCounter),
                                                               new XAttribute(TagAttributeName, tag)),
                                                  new XElement(AddressElementName, new XElement(AddressTdmaElementName,
                                                                                                new XElement(DeviceAddressElementName, deviceAddress),
                                                                                                new XElement(NetworkIdElementName, networkId))));

            return newConnectionPoint;
        }

        /// <summary>
        /// Checks run in this order: the element name, Address, AddressTP, DevAddr, DevPollAddr,
        /// then Identification. Address problems are therefore reported before a missing
        /// Identification. Identification attributes are optional and default to 0, or to null for
        /// the tag.
        /// </summary>
        public static void ParseTpTypeConnectionPointElement(
            XElement connectionPointElement,
            out string deviceAddress,
            out byte devicePollAddress,
            out ushort manufacturerId,
            out ushort deviceType,
            out byte universalRevision,
            out byte deviceRevision,
            out uint serialNumber,
            out byte hardwareRevision,
            out byte softwareRevision,
            out string tag,
            out ushort revisionCounter)
        {
            // The comparison includes the namespace, so a GenericProtocol ConnectionPoint is
            // rejected even though its local name is the same.
            if (connectionPointElement.Name != ConnectionPointElementName)
            {
                throw new ArgumentException("Expected element named " + ConnectionPointElementName + " received " + connectionPointElement.Name);
            }

            var addressElement = connectionPointElement.Element(AddressElementName);

            if (addressElement == null)
            {
                throw new ArgumentException("Missing child element named " + AddressElementName);
            }

            var tpElement = addressElement.Element(AddressTpElementName);

            if (tpElement == null)
            {
                throw new ArgumentException("Missing child element named " + AddressTpElementName);
            }

            var deviceAddressElement = tpElement.Element(DeviceAddressElementName);

            if (deviceAddressElement == null)
            {
                throw new ArgumentException("Missing child element named " + DeviceAddressElementName);
            }

            // Gives the element's text content, which is an empty string for an empty DevAddr.
            deviceAddress = (string)deviceAddressElement;

            var devicePollingAddressElement = tpElement.Element(DevicePollingAddressElementName);

            if (devicePollingAddressElement == null)
            {
                throw new ArgumentException("Missing child element named " + DevicePollingAddressElementName);
            }

            // Must be decimal text from 0 to 255. For example, "15" parses, "256" throws
            // OverflowException and "0x0F" throws FormatException.
            devicePollAddress = byte.Parse((string)devicePollingAddressElement, CultureInfo.InvariantCulture);
            var identificationElement = connectionPointElement.Element(IdentificationElementName);

            if (identificationElement == null)
            {
                throw new ArgumentException("Missing child element named " + IdentificationElementName);
            }

            // A missing attribute becomes 0 rather than an error, so the caller cannot tell an
            // absent value from an explicit "0". Text that is present but not numeric still
            // throws.
            var manufacturerAttribute = identificationElement.Attribute(ManufacturerIdAttributeName);
            manufacturerId = manufacturerAttribute != null ? ushort.Parse((string)manufacturerAttribute, CultureInfo.InvariantCulture) : (ushort)0;
            var deviceTypeAttribute = identificationElement.Attribute(DeviceTypeAttributeName);
            deviceType = deviceTypeAttribute != null ? ushort.Parse((string)deviceTypeAttribute, CultureInfo.InvariantCulture) : (ushort)0;
            var universalRevisionAttribute = identificationElement.Attribute(UniversalRevisionAttributeName);
            universalRevision = universalRevisionAttribute != null ? byte.Parse((string)universalRevisionAttribute, CultureInfo.InvariantCulture) : (byte)0;
            var deviceRevisionAttribute = identificationElement.Attribute(DeviceRevisionAttributeName);
            deviceRevision = deviceRevisionAttribute != null ? byte.Parse((string)deviceRevisionAttribute, CultureInfo.InvariantCulture) : (byte)0;
            var serialNumberAttribute = identificationElement.Attribute(SerialNumberAttributeName);
            // Parsed as uint, the same type the builders write, so any serial number they produce
            // reads back.
            serialNumber = serialNumberAttribute != null ? uint.Parse((string)serialNumberAttribute, CultureInfo.InvariantCulture) : 0;
            var hardwareRevisionAttribute = identificationElement.Attribute(HardwareRevisionAttributeName);
            hardwareRevision = hardwareRevisionAttribute != null ? byte.Parse((string)hardwareRevisionAttribute, CultureInfo.InvariantCulture) : (byte)0;
            var softwareRevisionAttribute = identificationElement.Attribute(SoftwareRevisionAttributeName);
            softwareRevision = softwareRevisionAttribute != null ? byte.Parse((string)softwareRevisionAttribute, CultureInfo.InvariantCulture) : (byte)0;
            var tagAttribute = identificationElement.Attribute(TagAttributeName);
            // Unlike the numeric fields, a missing tag gives null and not an empty string.
            tag = tagAttribute != null ? (string)tagAttribute : null;
            var revisionCounterAttribute = identificationElement.Attribute(RevisionCounterAttributeName);
            revisionCounter = revisionCounterAttribute != null ? ushort.Parse((string)revisionCounterAttribute, CultureInfo.InvariantCulture) : (ushort)0;
        }

        /// <summary>
        /// The command is written as decimal text and the bytes as uppercase hex, two characters
        /// per byte: {0x01, 0xAB} gives REQUEST="01AB".
        /// </summary>
        internal static XElement CreateSendDataElement(uint command, byte[] requestBinary)
        {
            var request = InternalHexBinaryConverter.ConvertBytesToHexBinary(requestBinary);

            XElement sendDataElement = new XElement(SendDataElementName,
                new XAttribute(CommandAttributeName, command),
                new XAttribute(RequestAttributeName, request)
                );

            return sendDataElement;
        }

        /// <summary>
        /// Same layout as CreateSendDataElement, but the hex goes into the REPLY attribute of a
        /// receiveData element.
        /// </summary>
        internal static XElement CreateReceiveDataElement(uint command, byte[] replyBinary)
        {
            var request = InternalHexBinaryConverter.ConvertBytesToHexBinary(replyBinary);

            XElement receiveDataElement = new XElement(ReceiveDataElementName,
                new XAttribute(CommandAttributeName, command),
                new XAttribute(ReplyAttributeName, request)
                );

            return receiveDataElement;
        }

        /// <summary>
        /// Inverse of CreateSendDataElement. Hex text of either case decodes to the same bytes.
        /// </summary>
        internal static void ParseSendDataElement(XElement sendDataElement, out uint command, out byte[] requestBytes)
        {
            if (sendDataElement.Name != SendDataElementName)
            {
                throw new ArgumentException("Expected element named " + SendDataElementName + ", received element named " + sendDataElement.Name);
            }

            XAttribute commandAttribute = sendDataElement.Attribute(CommandAttributeName);
            // The explicit uint conversion throws ArgumentNullException when COMMAND is missing
            // and FormatException when it is not a non-negative integer.
            command = (uint)commandAttribute;
            XAttribute requestAttribute = sendDataElement.Attribute(RequestAttributeName);
            // A missing REQUEST gives null here, and the hex conversion that follows then fails on
            // the null string.
            string requestString = (string)requestAttribute;
            requestBytes = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(requestString);
        }

        /// <summary>
        /// Mirrors ParseSendDataElement, but reads REPLY and expects a receiveData element.
        /// </summary>
        internal static void ParseReceiveDataElement(XElement receiveDataElement, out uint command, out byte[] replyBytes)
        {
            if (receiveDataElement.Name != ReceiveDataElementName)
            {
                throw new ArgumentException("Expected element named " + ReceiveDataElementName + ", received element named " + receiveDataElement.Name);
            }

            XAttribute commandAttribute = receiveDataElement.Attribute(CommandAttributeName);
            command = (uint)commandAttribute;
            XAttribute replyAttribute = receiveDataElement.Attribute(ReplyAttributeName);
            string replyString = (string)replyAttribute;
            replyBytes = InternalHexBinaryConverter.ConvertHexBinaryStringToBytes(replyString);
        }

        /// <summary>
        /// Treats the first byte as most significant. For {0x01, 0x02, 0x03} the fold runs 1, then
        /// 258, then 66051 (0x010203). An empty sequence returns the seed, 0.
        /// </summary>
        public static UInt64 ComputeNumberFromBytes(IEnumerable<byte> bytes)
        {
            try
            {
                // After the shift the low 8 bits are zero, so adding a byte never carries. Bytes
                // shifted past 64 bits are dropped, so only the last eight bytes affect the
                // result.
                return bytes.Aggregate((UInt64)0, (id, b) => (id << 8) + b);
            }
            catch (ArgumentNullException)
            {
                // Aggregate throws ArgumentNullException for a null sequence, so null input also
                // returns 0.
                return 0;
            }
        }
    }
}
